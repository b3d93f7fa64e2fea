/*
 * Defines a Modbus connection: its port type, open state, raw buffer send and receive with a
 * settable timeout, and per-station Modbus operations that each return a ModbusResult and hand
 * read data back through ref parameters.
 */
namespace Modbus
{
    public interface ICommunicate
    {
        PortType PortType
        {
            get;
        }

        bool IsOpened();
        bool Closed();
        WaitEvent Wait { get; }
        int Send(byte[] buffer, int offset, int length);
        int Receive(byte[] buffer, int offset, int length);
        int ReceiveTimeOut { get; set; }

        ModbusResult ReadID(int stationID);
        ModbusResult ReadMac(int stationID, ref byte[] byMac);
        ModbusResult ServoReadID(int stationID);
        ModbusResult WriteOem(int stationID, string oem, int oemlen);
        ModbusResult ReadUniqueID(int stationID, ref byte[] uniqueID);
        ModbusResult WriteCipher(int stationID, byte[] cipher);

        ModbusResult ReadCoil(int stationID, int address, ref byte coil);
        ModbusResult ReadCoils(int stationID, int address, int coilCount, ref byte[] coils);

        ModbusResult ReadReg(int stationID, ModbusFuncCode funcCode, int address, ref ushort word);
        /// <summary>
        /// No register count is passed, so the ref array is the only size the caller supplies.
        /// </summary>
        ModbusResult ReadRegs(int stationID, ModbusFuncCode funcCode, int address, ref ushort[] regBuffer);

        /// <summary>
        /// Three address arrays select coils, 16-bit registers and 32-bit values, and each is read
        /// back into the matching ref array.
        /// </summary>
        ModbusResult ReadGroup(int stationID, int[] coilAdd, int[] regAdd, int[] dregAdd, ref byte[] coils, ref ushort[] regs, ref uint[] dregs);

        ModbusResult WriteCoil(int stationID, int address, byte coil);
        ModbusResult WriteCoils(int stationID, int address, int coilNum, byte[] coils);

        ModbusResult WriteReg(int stationID, int address, ushort reg);
        ModbusResult WriteRegs(int stationID, int address, int regNums, ushort[] regs);

        //读写文件
        ModbusResult ReadFile(int stationID, int FileID, ref byte[] FileBuf, Common.ReportProgressDelegate report, bool encrypt, int key);
        /// <summary>
        /// Like ReadFile, it takes a progress callback and an encrypt flag with an int key.
        /// </summary>
        ModbusResult WriteFile(int stationID, int FileNum, byte[] FileBuf, Common.ReportProgressDelegate report, bool encrypt, int key);
    }
}
