namespace Modbus
{
    /// <summary>
    /// Modbus TCP transport over any IDevice. Each frame carries an MBAP header in place of the RTU
    /// CRC.
    /// </summary>
    public class ModbusTCP : ICommunicate
    {
        private IDevice m_Port;
        protected readonly ModbusProxy _proxy;
        private int m_ReceiveTimeOut;
        /// <summary>
        /// Transaction identifier for the MBAP header, which lets a reply be matched to its
        /// request.
        /// </summary>
        private int m_TransactionID;
        /// <summary>
        /// Lock object for the port, so that concurrent requests do not interleave on the shared
        /// port.
        /// </summary>
        private object m_portLocker;

        /// <summary>
        /// The MBAP header is 7 bytes: transaction ID (2), protocol ID (2), length (2) and unit ID
        /// (1). For example, a 5-byte PDU goes out as a 12-byte frame.
        /// </summary>
        public static readonly int MBAP_HEAD_LEN = 7;

        /// <summary>
        /// Upper bound on the size of a send or receive buffer, including MBAP_HEAD_LEN.
        /// </summary>
        public readonly int MaxBufSize;
        private WaitEvent m_Wait;

        public ModbusTCP(IDevice port, WaitEvent wait)
        {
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

        public PortType PortType
        {
            get
            {
                return default(PortType);
            }
        }

        /// <summary>
        /// Waits up to the given number of milliseconds for bufSize bytes to become readable.
        /// </summary>
        private bool PollReceive(int milliseconds, int bufSize)
        {
            return true;
        }

        /// <summary>
        /// Takes the first str_len bytes of str and converts them into base16Data of length len.
        /// </summary>
        private ModbusResult DataBaseCheck(byte[] str, int str_len, ref byte[] base16Data, int len)
        {
            return null;
        }

        public bool IsOpened()
        {
            return true;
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

        public ModbusResult ReadMac(int stationID, ref byte[] byMac)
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

        public ModbusResult ReadUniqueID(int stationID, ref byte[] uniqueID)
        {
            return null;
        }

        public ModbusResult WriteCipher(int stationID, byte[] cipher)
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

        public ModbusResult ReadReg(int stationID, ModbusFuncCode funcCode, int address, ref ushort word)
        {
            return null;
        }

        public ModbusResult ReadRegs(int stationID, ModbusFuncCode funcCode, int address, ref ushort[] regBuffer)
        {
            return null;
        }

        /// <summary>
        /// Reads coils, registers and 32-bit double registers in one call. Each address array pairs
        /// with the matching ref output array.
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
        /// Helper for one chunk of ReadFile. The order of its parameters differs from
        /// ModbusRTU.ReadFileS: readLen comes after fileOffset.
        /// </summary>
        private ModbusResult ReadFileS(int stationID, byte[] sendBuf, int sendLen, byte[] recvBuf, int recvSize, ref byte[] fileBuf, int fileOffset, out int readLen, bool encrypt, int key)
        {
            readLen = 0;
            return null;
        }

        /// <summary>
        /// Reads a whole file into FileBuf and reports progress through report. key applies only
        /// when encrypt is set.
        /// </summary>
        public ModbusResult ReadFile(int stationID, int FileID, ref byte[] FileBuf, Common.ReportProgressDelegate report, bool encrypt, int key)
        {
            return null;
        }

        /// <summary>
        /// Helper for one chunk of WriteFile. It returns the number of bytes sent in writtenLen.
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
    }
}
