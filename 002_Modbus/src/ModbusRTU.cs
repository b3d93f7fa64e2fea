namespace Modbus
{
    /// <summary>
    /// Modbus RTU transport over a Serial device. It implements the same ICommunicate operations as
    /// ModbusTCP, so callers can switch between a serial line and the network without changing call
    /// sites.
    /// </summary>
    public class ModbusRTU : ICommunicate
    {
        private Serial m_Serial;
        /// <summary>
        /// Lock object for the port, so that one request and its reply are not interleaved with
        /// another caller's traffic.
        /// </summary>
        private object m_portLocker;
        private int m_ReceiveTimeOut;

        /// <summary>
        /// Modbus RTU frames end with a 2-byte CRC, so every frame length includes these two bytes
        /// on top of the PDU.
        /// </summary>
        public static readonly int Crc_Len = 2;

        /// <summary>
        /// Upper bound on the size of a send or receive buffer. Frame lengths, including Crc_Len,
        /// must fit within it.
        /// </summary>
        public readonly int MaxBufSize;
        private ModbusProxy m_modbusProxy;
        private WaitEvent m_Wait;

        public ModbusRTU(Serial serial, WaitEvent wait)
        {
        }

        public Serial Serial
        {
            get
            {
                return null;
            }
        }

        public WaitEvent Wait
        {
            get
            {
                return null;
            }
        }

        public int ReceiveTimeOut
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        public bool IsOpened()
        {
            return true;
        }

        public PortType PortType
        {
            get
            {
                return default(PortType);
            }
        }

        public bool Closed()
        {
            return true;
        }

        public int Send(byte[] buffer, int offset, int length)
        {
            return 0;
        }

        public int Receive(byte[] buffer, int offset, int length)
        {
            return 0;
        }

        public ModbusResult ReadID(int stationID)
        {
            return null;
        }

        public ModbusResult ServoReadID(int stationID)
        {
            return null;
        }

        public ModbusResult WriteOem(int stationID, string oem, int oemlen)
        {
            return null;
        }

        /// <summary>
        /// The result is returned through ref, so the caller's array reference may be replaced.
        /// </summary>
        public ModbusResult ReadUniqueID(int stationID, ref byte[] uniqueID)
        {
            return null;
        }

        public ModbusResult WriteCipher(int stationID, byte[] cipher)
        {
            return null;
        }

        public ModbusResult ReadMac(int stationID, ref byte[] byMac)
        {
            return null;
        }

        public ModbusResult ReadCoil(int stationID, int address, ref byte coil)
        {
            return null;
        }

        public ModbusResult ReadCoils(int stationID, int address, int coilCount, ref byte[] coils)
        {
            return null;
        }

        /// <summary>
        /// funcCode chooses which register table is read.
        /// </summary>
        public ModbusResult ReadReg(int stationID, ModbusFuncCode funcCode, int address, ref ushort word)
        {
            return null;
        }

        public ModbusResult ReadRegs(int stationID, ModbusFuncCode funcCode, int address, ref ushort[] regBuffer)
        {
            return null;
        }

        /// <summary>
        /// Reads coils, 16-bit registers and 32-bit double registers in one call. Each address
        /// array pairs with the matching ref output array.
        /// </summary>
        public ModbusResult ReadGroup(int stationID, int[] coilAdd, int[] regAdd, int[] dregAdd, ref byte[] coils, ref ushort[] regs, ref uint[] dregs)
        {
            return null;
        }

        public ModbusResult WriteCoil(int stationID, int address, byte coil)
        {
            return null;
        }

        public ModbusResult WriteCoils(int stationID, int address, int coilNum, byte[] coils)
        {
            return null;
        }

        public ModbusResult WriteReg(int stationID, int address, ushort reg)
        {
            return null;
        }

        public ModbusResult WriteRegs(int stationID, int address, int regNums, ushort[] regs)
        {
            return null;
        }

        /// <summary>
        /// Helper for one chunk of ReadFile. It places the received data into fileBuf at fileOffset
        /// and reports the count through readLen. readLen is an out parameter, so it is assigned on
        /// every path.
        /// </summary>
        private ModbusResult ReadFileS(int stationID, byte[] sendBuf, int sendLen, byte[] recvBuf, int recvSize, out int readLen, ref byte[] fileBuf, int fileOffset, bool encrypt, int key)
        {
            readLen = 0;
            return null;
        }

        /// <summary>
        /// Reads a whole file by its ID into FileBuf. The report delegate receives progress, and
        /// key is used only when encrypt is set.
        /// </summary>
        public ModbusResult ReadFile(int stationID, int FileID, ref byte[] FileBuf, Common.ReportProgressDelegate report, bool encrypt, int key)
        {
            return null;
        }

        /// <summary>
        /// Helper for one chunk of WriteFile. It sends part of fileBuf starting at fileOffset and
        /// returns the number of bytes sent in writtenLen.
        /// </summary>
        private ModbusResult WriteFileS(int stationID, int fileNum, int fileOffset, byte[] sendBuf, int sendSize, byte[] recvBuf, int recvSize, out int writtenLen, byte[] fileBuf, int fileLen, bool encrypt, int key)
        {
            writtenLen = 0;
            return null;
        }

        public ModbusResult WriteFile(int stationID, int FileNum, byte[] FileBuf, Common.ReportProgressDelegate report, bool encrypt, int key)
        {
            return null;
        }

        /// <summary>
        /// Runs the AES transform over the first len bytes of FileBuf in place, using key.
        /// </summary>
        private void AESBuffer(byte[] FileBuf, int key, int len)
        {
        }

        /// <summary>
        /// Takes the first str_len bytes of str and converts them into base16Data of length len.
        /// </summary>
        private ModbusResult DataBaseCheck(byte[] str, int str_len, ref byte[] base16Data, int len)
        {
            return null;
        }
    }
}
