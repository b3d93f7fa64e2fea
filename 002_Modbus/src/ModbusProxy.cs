using System;
using System.Runtime.InteropServices;

namespace Modbus {
    /// <summary>
    /// Request builders and reply parsers come in pairs: each Fill call writes a request at
    /// sendIndex, and its Trans call parses the matching reply at recvIndex.
    /// </summary>
    public class ModbusProxy {
        public readonly int ModbusTCP_Func_ID;
        /// <summary>
        /// Modbus TCP header: transaction id (2), protocol id (2), length (2) and unit id (1),
        /// which is 7 bytes.
        /// </summary>
        public static readonly int MBAP_HEAD_LEN = 7;
        public readonly int BYTE_BITS;

        /// <summary>
        /// Native routines take raw pointers, so each buffer must be pinned or unmanaged and hold
        /// at least len bytes for the whole call.
        /// </summary>
        [DllImport("encryption.dll")]
        public static extern void decode(IntPtr before, IntPtr after, int len, int key);

        [DllImport("encryption.dll")]
        public static extern void encode(IntPtr before, IntPtr after, int len, int key);

        /// <summary>
        /// The Modbus file record functions require reference type 6 in each sub-request.
        /// </summary>
        public static readonly int File_Reference_Type = 6;
        /// <summary>
        /// Upper bound on the OEM string sent by FillWriteOem.
        /// </summary>
        public static readonly int Oem_Max_Len = 8;
        public static readonly int Export_Encry_Len = 244;

        public void write(byte[] buf, ref int index, byte v) {}
        public void write(byte[] buf, ref int index, ushort v) {}
        public void writeByte(byte[] buf, ref int index, int v) {}
        public void writeWord(byte[] buf, ref int index, int v) {}
        public byte readByte(byte[] buf, ref int index) { return 0; }
        public ushort readWord(byte[] buf, ref int index) { return 0; }
        public void write(byte[] buf, ref int index, byte[] datas, int offset, int len) {}
        /// <summary>
        /// Writes the serial-frame CRC after the bytes already placed before index, so it must be
        /// the last write of a frame.
        /// </summary>
        public void writeCrc(byte[] buf, ref int index) {}
        public void InitMBAPHead(byte[] datas, ref int index, int station) {}
        /// <summary>
        /// The MBAP length field counts the bytes after itself, so it can only be filled once the
        /// whole request is built.
        /// </summary>
        public void RFillMBAPLength(byte[] datas, int sendLen) {}
        public void FillReadGroupBuf(ModbusFuncCode funcCode, int add, int retLen, ref byte[] buf, ref int sIndex, ref int rIndex) {}

        public static void Encrypt(byte[] buf, int encLen, int key) {}
        public static void Encrypt(byte[] buf, int key) {}
        public static void Decrypt(byte[] buf, int encLen, int key) {}
        public static void Decrypt(byte[] buf, int key) {}

        public ModbusResult FillReadID(byte[] sendBufs, ref int sendIndex, out int recvBufLen) { recvBufLen = 0; return default(ModbusResult); }
        public ModbusResult TransReadID(byte[] recvBufs, ref int recvIndex) { return default(ModbusResult); }
        public ModbusResult FillServoReadID(byte[] sendBufs, ref int sendIndex, out int recvBufLen) { recvBufLen = 0; return default(ModbusResult); }
        public ModbusResult TransServoReadID(byte[] recvBufs, ref int recvIndex) { return default(ModbusResult); }
        public ModbusResult FillWriteOem(byte[] sendBufs, ref int sendIndex, string oem, out int recvBufLen) { recvBufLen = 0; return default(ModbusResult); }
        public ModbusResult TransWriteOem(byte[] recvBufs, ref int recvIndex) { return default(ModbusResult); }
        public ModbusResult FillReadMacID(byte[] sendBufs, ref int sendIndex, int macLen, out int recvBufLen) { recvBufLen = 0; return default(ModbusResult); }
        public ModbusResult FillReadUniqueID(byte[] sendBufs, ref int sendIndex, int uniqueLen, out int recvBufLen) { recvBufLen = 0; return default(ModbusResult); }
        public ModbusResult TransReadMacID(byte[] recvBufs, ref int recvIndex, ref byte[] byMac) { return default(ModbusResult); }
        public ModbusResult TransReadUniqueID(byte[] recvBufs, ref int recvIndex, ref byte[] uniqueID) { return default(ModbusResult); }
        public ModbusResult FillWriteCipher(byte[] sendBufs, ref int sendIndex, byte[] cipher, out int recvBufLen) { recvBufLen = 0; return default(ModbusResult); }
        public ModbusResult TransWriteCipher(byte[] recvBufs, ref int recvIndex) { return default(ModbusResult); }
        public ModbusResult FillReadCoils(byte[] sendBufs, ref int sendIndex, int maxBufIndex, int address, int coilNum, out int recvBufLen, out int readCoils) { recvBufLen = 0; readCoils = 0; return default(ModbusResult); }
        public ModbusResult TransReadColis(byte[] recvBufs, ref int recvIndex, int coilNum, ref byte[] coils, int offset) { return default(ModbusResult); }
        public ModbusResult FillWriteCoils(byte[] sendBufs, ref int sendIndex, int maxBufIndex, int address, int coilNum, byte[] coils, int offset, out int recvBufLen, out int writeCoils) { recvBufLen = 0; writeCoils = 0; return default(ModbusResult); }
        public ModbusResult TransWriteCoils(byte[] recvBufs, ref int recvIndex, int maxBufIndex) { return default(ModbusResult); }
        public ModbusResult FillWriteRegs(byte[] sendBufs, ref int sendIndex, int maxBufIndex, int address, int regNum, ushort[] regs, int offset, out int recvBufLen, out int writeRegs) { recvBufLen = 0; writeRegs = 0; return default(ModbusResult); }
        public ModbusResult TransWriteRegs(byte[] recvBufs, ref int recvIndex, int maxBufIndex) { return default(ModbusResult); }
        public ModbusResult FillReadRegs(ModbusFuncCode funcCode, byte[] sendBufs, ref int sendIndex, int maxBufIndex, int address, int regNum, out int recvBufLen, out int readRegs) { recvBufLen = 0; readRegs = 0; return default(ModbusResult); }
        public ModbusResult TransReadRegs(ModbusFuncCode funcCode, byte[] recvBufs, ref int recvIndex, int regNum, ref ushort[] regs, int offset) { return default(ModbusResult); }
        public ModbusResult TransReadRegs(ModbusFuncCode funcCode, byte[] recvBufs, ref int recvIndex, int regNum, ref byte[] regs, int offset) { return default(ModbusResult); }
        /// <summary>
        /// Checks an address against a high and low bound after adding offset.
        /// </summary>
        private bool ValidateAddress(int address, int high, int low, int offset) { return true; }
        /// <summary>
        /// coilIndex, regIndex and dregIndex mark where this group starts in each address list, so
        /// large groups can span several requests.
        /// </summary>
        public ModbusResult FillReadGroup(byte[] sendBufs, ref int sendIndex, int sendMaxBufLen, int recvMaxBufLen, int[] coilAdd, int[] regAdd, int[] dregAdd, int coilIndex, int regIndex, int dregIndex, out int recvLen) { recvLen = 0; return default(ModbusResult); }
        /// <summary>
        /// The ref indices advance past what this reply filled, ready for the next group request.
        /// </summary>
        public ModbusResult TransReadGroup(byte[] recvBufs, ref int recvIndex, int recvBufMax, ref byte[] coils, ref ushort[] regs, ref uint[] dregs, ref int coilIndex, ref int regIndex, ref int dregIndex) { return default(ModbusResult); }
        public ModbusResult FillReadFileRecord(byte[] sendBufs, ref int sendIndex, int maxBufIndex, int fileNumber, int recordNumber, int maxReadLen, out int recvBufLen) { recvBufLen = 0; return default(ModbusResult); }
        /// <summary>
        /// When encrypt is set, the record data is decrypted with key before it is copied into
        /// fileBufs at fileOffset.
        /// </summary>
        public ModbusResult TransReadFileRecord(byte[] recvBufs, ref int recvIndex, int maxBufIndex, ref byte[] fileBufs, int fileOffset, out int readFileLen, bool encrypt, int key) { readFileLen = 0; return default(ModbusResult); }
        /// <summary>
        /// When encrypt is set, the data is encrypted with key before sending, and the device must
        /// use the same key.
        /// </summary>
        public ModbusResult FillWriteFileRecord(byte[] sendBufs, ref int sendIndex, int maxBufIndex, int fileNumber, int recordNumber, byte[] fileBufs, int fileOffset, out int recvBufLen, bool encrypt, int key) { recvBufLen = 0; return default(ModbusResult); }
        public ModbusResult TransWriteFileRecord(byte[] recvBufs, ref int recvIndex, int maxBufIndex, int fileNumber, int recordNumber, out int curWriteLen) { curWriteLen = 0; return default(ModbusResult); }
    }
}
