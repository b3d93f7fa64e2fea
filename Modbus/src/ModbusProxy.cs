/*
 * Builds Modbus request PDUs and parses their replies, for standard functions and for several
 * device-specific codes. Each Fill method writes its request at sendIndex and advances it. It also
 * sets recvBufLen to the expected reply length, counting the bytes already before sendIndex on
 * entry as the reply's header. The matching Trans method reads from recvIndex, advances it and
 * checks the function code first. Framing is separate: InitMBAPHead and RFillMBAPLength wrap a TCP
 * frame, and writeCrc closes a serial one. Encrypt and Decrypt pin a buffer and run the native
 * encode or decode on it in place.
 */
using System;
using System.Runtime.InteropServices;

namespace Modbus {
    public class ModbusProxy {
        /// <summary>
        /// Protocol identifier of the MBAP header; 0 is Modbus.
        /// </summary>
        public readonly int ModbusTCP_Func_ID;
        /// <summary>
        /// Seven bytes, matching what InitMBAPHead writes: transaction id, protocol id and length
        /// of two bytes each, then a one-byte unit id.
        /// </summary>
        public static readonly int MBAP_HEAD_LEN = 7;
        public readonly int BYTE_BITS;

        /// <summary>
        /// Encrypt and Decrypt pass the same pinned pointer as before and after, so the native
        /// routines work on the buffer in place.
        /// </summary>
        [DllImport("encryption.dll")]
        public static extern void decode(IntPtr before, IntPtr after, int len, int key);

        [DllImport("encryption.dll")]
        public static extern void encode(IntPtr before, IntPtr after, int len, int key);

        /// <summary>
        /// The reference-type byte of every file record sub-request; TransReadFileRecord and
        /// TransWriteFileRecord reject replies without it.
        /// </summary>
        public static readonly int File_Reference_Type = 6;
        public static readonly int Oem_Max_Len = 8;
        /// <summary>
        /// Caps the bytes of one file record request in both directions; 244 bytes is 122 words.
        /// </summary>
        public static readonly int Export_Encry_Len = 244;

        public ModbusProxy() {
            ModbusTCP_Func_ID = 0;
            BYTE_BITS = 8;
        }

        /// <summary>
        /// Every writer stores at index and moves index past what it wrote, and none checks room:
        /// writing past the array end throws IndexOutOfRangeException.
        /// </summary>
        public void write(byte[] buf, ref int index, byte v) { buf[index++] = v; }
        public void write(byte[] buf, ref int index, ushort v) { Helper.toBuffer(buf, index, v); index += Helper.word_bytes; }
        public void writeByte(byte[] buf, ref int index, int v) { write(buf, ref index, (byte)v); }
        /// <summary>
        /// Only the low 16 bits are kept, high byte first: 0x12345 is written as 23 45.
        /// </summary>
        public void writeWord(byte[] buf, ref int index, int v) { write(buf, ref index, (ushort)v); }
        public byte readByte(byte[] buf, ref int index) { return buf[index++]; }
        /// <summary>
        /// Moves index first and then reads the two bytes at the original index, big-endian.
        /// </summary>
        public ushort readWord(byte[] buf, ref int index) { index += Helper.word_bytes; return Helper.MakeUShort(buf, index - Helper.word_bytes); }
        public void write(byte[] buf, ref int index, byte[] datas, int offset, int len) { Array.Copy(datas, offset, buf, index, len); index += len; }
        /// <summary>
        /// Writes the serial-frame CRC after the bytes already placed before index, so it must be
        /// the last write of a frame.
        /// CRC-16/Modbus: polynomial 0xA001, initial 0xFFFF, low byte first.
        /// </summary>
        public void writeCrc(byte[] buf, ref int index) {
            // The CRC covers every byte from buf[0] up to index, so the serial frame must start at
            // offset 0 of buf. The register only shifts right, so it stays within 16 bits.
            int crc = 0xFFFF;
            for (int i = 0; i < index; i++) {
                crc ^= buf[i];
                for (int bit = 0; bit < BYTE_BITS; bit++) {
                    crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
                }
            }
            write(buf, ref index, Helper.LoByte(crc));
            write(buf, ref index, Helper.HiByte(crc));
        }
        /// <summary>
        /// Transaction id 0 (the transport sets its own), protocol id, length 0 (see
        /// RFillMBAPLength) and the station as unit id.
        /// </summary>
        public void InitMBAPHead(byte[] datas, ref int index, int station) {
            writeWord(datas, ref index, 0);
            writeWord(datas, ref index, ModbusTCP_Func_ID);
            // Length placeholder: RFillMBAPLength overwrites it once the whole PDU has been
            // written.
            writeWord(datas, ref index, 0);
            writeByte(datas, ref index, station);
        }
        /// <summary>
        /// Offset 4 is the length field after the transaction and protocol ids. The length counts
        /// the unit id and the PDU, so it is the whole frame minus six: a 7-byte header plus a
        /// 5-byte PDU gives sendLen 12 and length 6.
        /// </summary>
        public void RFillMBAPLength(byte[] datas, int sendLen) { Helper.toBuffer(datas, 4, (ushort)(sendLen - 6)); }
        /// <summary>
        /// Writes one group item, a code byte and an address word, and adds the size of that item's
        /// reply to rIndex.
        /// </summary>
        public void FillReadGroupBuf(ModbusFuncCode funcCode, int add, int retLen, ref byte[] buf, ref int sIndex, ref int rIndex) {
            writeByte(buf, ref sIndex, (byte)funcCode);
            writeWord(buf, ref sIndex, add);
            rIndex += retLen;
        }

        /// <summary>
        /// Only the first encLen bytes are processed, and the result replaces them in buf.
        /// </summary>
        public static void Encrypt(byte[] buf, int encLen, int key) { Pinned(buf, p => encode(p, p, encLen, key)); }
        public static void Encrypt(byte[] buf, int key) { Encrypt(buf, buf.Length, key); }
        public static void Decrypt(byte[] buf, int encLen, int key) { Pinned(buf, p => decode(p, p, encLen, key)); }
        public static void Decrypt(byte[] buf, int key) { Decrypt(buf, buf.Length, key); }

        /// <summary>
        /// Pinning stops the garbage collector from moving the array while native code holds its
        /// address. The finally block frees the handle even when the native call throws.
        /// </summary>
        private static void Pinned(byte[] buf, Action<IntPtr> native) {
            GCHandle handle = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try {
                native(handle.AddrOfPinnedObject());
            }
            finally {
                handle.Free();
            }
        }

        /// <summary>
        /// Reads a reply's function code: Ok when it is funcCode, the ModbusResult of the same value
        /// for its exception reply (funcCode | 0x80), Err for anything else.
        /// </summary>
        private ModbusResult ReadFuncCode(byte[] recvBufs, ref int recvIndex, ModbusFuncCode funcCode) {
            int code = readByte(recvBufs, ref recvIndex);
            // The exception form is checked first. On a match, recvIndex is left on the
            // exception-code byte that follows, without reading it.
            if (code == ((int)funcCode | 0x80)) {
                return (ModbusResult)code;
            }
            return code == (int)funcCode ? ModbusResult.Ok : ModbusResult.Err;
        }

        /// <summary>
        /// Reads the function code and a byte count that must be count.
        /// </summary>
        private ModbusResult ReadByteCount(byte[] recvBufs, ref int recvIndex, ModbusFuncCode funcCode, int count) {
            ModbusResult result = ReadFuncCode(recvBufs, ref recvIndex, funcCode);
            // The count byte is read only when the function code matched, so an exception reply
            // keeps its own result.
            if (result == ModbusResult.Ok && readByte(recvBufs, ref recvIndex) != count) {
                result = ModbusResult.Err;
            }
            return result;
        }

        /// <summary>
        /// Sets recvBufLen to the header plus the echoed code byte: after a 7-byte MBAP header,
        /// sendIndex goes from 7 to 8 and recvBufLen is 8. Callers add the size of the reply body.
        /// </summary>
        private ModbusResult FillCode(ModbusFuncCode funcCode, byte[] sendBufs, ref int sendIndex, out int recvBufLen) {
            writeByte(sendBufs, ref sendIndex, (byte)funcCode);
            recvBufLen = sendIndex;
            return ModbusResult.Ok;
        }

        /// <summary>
        /// The reply expected is the code alone, so recvBufLen stays as FillCode set it. The count
        /// byte holds datas.Length.
        /// </summary>
        private ModbusResult FillBytes(ModbusFuncCode funcCode, byte[] sendBufs, ref int sendIndex, byte[] datas, out int recvBufLen) {
            FillCode(funcCode, sendBufs, ref sendIndex, out recvBufLen);
            writeByte(sendBufs, ref sendIndex, datas.Length);
            write(sendBufs, ref sendIndex, datas, 0, datas.Length);
            return ModbusResult.Ok;
        }

        private ModbusResult FillReadBytes(ModbusFuncCode funcCode, byte[] sendBufs, ref int sendIndex, int len, out int recvBufLen) {
            FillCode(funcCode, sendBufs, ref sendIndex, out recvBufLen);
            writeByte(sendBufs, ref sendIndex, len);
            // The reply carries the code, a count byte and len bytes, so 1 + len is added.
            recvBufLen += 1 + len;
            return ModbusResult.Ok;
        }

        private ModbusResult TransReadBytes(ModbusFuncCode funcCode, byte[] recvBufs, ref int recvIndex, ref byte[] datas) {
            ModbusResult result = ReadFuncCode(recvBufs, ref recvIndex, funcCode);
            if (result != ModbusResult.Ok) {
                return result;
            }
            int len = readByte(recvBufs, ref recvIndex);
            // The caller's array is replaced, not resized, whenever its length differs from the
            // reply's count byte, and the length comes only from that byte.
            if (datas == null || datas.Length != len) {
                datas = new byte[len];
            }
            Array.Copy(recvBufs, recvIndex, datas, 0, len);
            recvIndex += len;
            return ModbusResult.Ok;
        }

        /// <summary>
        /// Device code 0x11: request [11], reply [11].
        /// </summary>
        public ModbusResult FillReadID(byte[] sendBufs, ref int sendIndex, out int recvBufLen) { return FillCode(ModbusFuncCode.ReadDeviceID, sendBufs, ref sendIndex, out recvBufLen); }
        public ModbusResult TransReadID(byte[] recvBufs, ref int recvIndex) { return ReadFuncCode(recvBufs, ref recvIndex, ModbusFuncCode.ReadDeviceID); }
        /// <summary>
        /// Device code 0x2B: request [2B], reply [2B].
        /// </summary>
        public ModbusResult FillServoReadID(byte[] sendBufs, ref int sendIndex, out int recvBufLen) { return FillCode(ModbusFuncCode.ServoRead, sendBufs, ref sendIndex, out recvBufLen); }
        public ModbusResult TransServoReadID(byte[] recvBufs, ref int recvIndex) { return ReadFuncCode(recvBufs, ref recvIndex, ModbusFuncCode.ServoRead); }
        /// <summary>
        /// Device code 0x50: request [50][n][n ASCII bytes of oem], n at most Oem_Max_Len; reply [50].
        /// </summary>
        public ModbusResult FillWriteOem(byte[] sendBufs, ref int sendIndex, string oem, out int recvBufLen) {
            // recvBufLen is 0 when the request is refused, and nothing is written in that case.
            // ASCII gives at most one byte per char, so the count stays within Oem_Max_Len.
            recvBufLen = 0;
            if (oem == null || oem.Length > Oem_Max_Len) {
                return ModbusResult.Err;
            }
            return FillBytes(ModbusFuncCode.Write_Oem, sendBufs, ref sendIndex, System.Text.Encoding.ASCII.GetBytes(oem), out recvBufLen);
        }
        public ModbusResult TransWriteOem(byte[] recvBufs, ref int recvIndex) { return ReadFuncCode(recvBufs, ref recvIndex, ModbusFuncCode.Write_Oem); }
        /// <summary>
        /// Device codes 0x45 (MAC) and 0x42 (unique ID): request [code][n], reply [code][n][n bytes].
        /// </summary>
        public ModbusResult FillReadMacID(byte[] sendBufs, ref int sendIndex, int macLen, out int recvBufLen) { return FillReadBytes(ModbusFuncCode.ReadMac, sendBufs, ref sendIndex, macLen, out recvBufLen); }
        public ModbusResult FillReadUniqueID(byte[] sendBufs, ref int sendIndex, int uniqueLen, out int recvBufLen) { return FillReadBytes(ModbusFuncCode.ReadUniqueID, sendBufs, ref sendIndex, uniqueLen, out recvBufLen); }
        public ModbusResult TransReadMacID(byte[] recvBufs, ref int recvIndex, ref byte[] byMac) { return TransReadBytes(ModbusFuncCode.ReadMac, recvBufs, ref recvIndex, ref byMac); }
        public ModbusResult TransReadUniqueID(byte[] recvBufs, ref int recvIndex, ref byte[] uniqueID) { return TransReadBytes(ModbusFuncCode.ReadUniqueID, recvBufs, ref recvIndex, ref uniqueID); }
        /// <summary>
        /// Device code 0x43: request [43][n][n cipher bytes], reply [43].
        /// </summary>
        public ModbusResult FillWriteCipher(byte[] sendBufs, ref int sendIndex, byte[] cipher, out int recvBufLen) { return FillBytes(ModbusFuncCode.WriteCipher, sendBufs, ref sendIndex, cipher, out recvBufLen); }
        public ModbusResult TransWriteCipher(byte[] recvBufs, ref int recvIndex) { return ReadFuncCode(recvBufs, ref recvIndex, ModbusFuncCode.WriteCipher); }
        /// <summary>
        /// Reads at most 2000 coils, and no more than a reply of maxBufIndex bytes holds. offset is
        /// the byte of coils where the reply's packed bytes go.
        /// </summary>
        public ModbusResult FillReadCoils(byte[] sendBufs, ref int sendIndex, int maxBufIndex, int address, int coilNum, out int recvBufLen, out int readCoils) {
            // The count is limited by the request, by 2000 and by the room for the packed bytes
            // after the reply's code and count bytes. With maxBufIndex 260, sendIndex 7 and
            // coilNum 10: (260 - 7 - 2) * 8 = 2008, so readCoils is 10 and recvBufLen is 7 + 2 + 2
            // = 11.
            readCoils = Math.Min(coilNum, Math.Min(2000, (maxBufIndex - sendIndex - 2) * BYTE_BITS));
            recvBufLen = sendIndex + 2 + (readCoils + BYTE_BITS - 1) / BYTE_BITS;
            // The first check needs a count of 1 to 2000, so a zero or negative coilNum fails. The
            // second keeps the last coil, address + readCoils - 1, within 0xFFFF. recvBufLen is
            // set even when Err is returned.
            if (!ValidateAddress(readCoils, 2000, 1, 0) || !ValidateAddress(address, 0xFFFF, 0, readCoils - 1)) {
                return ModbusResult.Err;
            }
            writeByte(sendBufs, ref sendIndex, (byte)ModbusFuncCode.ReadCoil);
            writeWord(sendBufs, ref sendIndex, address);
            writeWord(sendBufs, ref sendIndex, readCoils);
            return ModbusResult.Ok;
        }
        public ModbusResult TransReadColis(byte[] recvBufs, ref int recvIndex, int coilNum, ref byte[] coils, int offset) {
            // coilNum should be the readCoils that FillReadCoils returned, because the reply's
            // byte count must equal ceil(coilNum / 8) exactly.
            int len = (coilNum + BYTE_BITS - 1) / BYTE_BITS;
            ModbusResult result = ReadByteCount(recvBufs, ref recvIndex, ModbusFuncCode.ReadCoil, len);
            if (result != ModbusResult.Ok) {
                return result;
            }
            if (coils == null || coils.Length < offset + len) {
                // Array.Resize keeps the bytes already in coils, so earlier chunks survive when
                // later reads append at a larger offset.
                Array.Resize(ref coils, offset + len);
            }
            Array.Copy(recvBufs, recvIndex, coils, offset, len);
            recvIndex += len;
            return ModbusResult.Ok;
        }
        /// <summary>
        /// Writes at most 1968 coils from the packed bytes of coils starting at byte offset.
        /// </summary>
        public ModbusResult FillWriteCoils(byte[] sendBufs, ref int sendIndex, int maxBufIndex, int address, int coilNum, byte[] coils, int offset, out int recvBufLen, out int writeCoils) {
            // The 6 reserved bytes are the request's code, address, quantity and byte count. The
            // reply echoes code, address and quantity, which is 5 bytes. Ten coils take (10 + 7) /
            // 8 = 2 bytes from coils at offset.
            writeCoils = Math.Min(coilNum, Math.Min(1968, (maxBufIndex - sendIndex - 6) * BYTE_BITS));
            recvBufLen = sendIndex + 5;
            if (!ValidateAddress(writeCoils, 1968, 1, 0) || !ValidateAddress(address, 0xFFFF, 0, writeCoils - 1)) {
                return ModbusResult.Err;
            }
            int len = (writeCoils + BYTE_BITS - 1) / BYTE_BITS;
            writeByte(sendBufs, ref sendIndex, (byte)ModbusFuncCode.WriteMulCoils);
            writeWord(sendBufs, ref sendIndex, address);
            writeWord(sendBufs, ref sendIndex, writeCoils);
            writeByte(sendBufs, ref sendIndex, len);
            write(sendBufs, ref sendIndex, coils, offset, len);
            return ModbusResult.Ok;
        }
        public ModbusResult TransWriteCoils(byte[] recvBufs, ref int recvIndex, int maxBufIndex) { return TransWriteEcho(ModbusFuncCode.WriteMulCoils, recvBufs, ref recvIndex, maxBufIndex); }
        /// <summary>
        /// Writes at most 123 registers from regs starting at offset.
        /// </summary>
        public ModbusResult FillWriteRegs(byte[] sendBufs, ref int sendIndex, int maxBufIndex, int address, int regNum, ushort[] regs, int offset, out int recvBufLen, out int writeRegs) {
            // Each register takes two bytes after the 6-byte header, so the count is (maxBufIndex
            // - sendIndex - 6) / 2. At most 123 registers keeps the byte count at 246 or less,
            // which fits in one byte.
            writeRegs = Math.Min(regNum, Math.Min(123, (maxBufIndex - sendIndex - 6) / Helper.word_bytes));
            recvBufLen = sendIndex + 5;
            if (!ValidateAddress(writeRegs, 123, 1, 0) || !ValidateAddress(address, 0xFFFF, 0, writeRegs - 1)) {
                return ModbusResult.Err;
            }
            writeByte(sendBufs, ref sendIndex, (byte)ModbusFuncCode.WriteMulRegs);
            writeWord(sendBufs, ref sendIndex, address);
            writeWord(sendBufs, ref sendIndex, writeRegs);
            writeByte(sendBufs, ref sendIndex, writeRegs * Helper.word_bytes);
            for (int i = 0; i < writeRegs; i++) {
                // Each register is written high byte first; regs must hold offset + writeRegs
                // entries.
                write(sendBufs, ref sendIndex, regs[offset + i]);
            }
            return ModbusResult.Ok;
        }
        public ModbusResult TransWriteRegs(byte[] recvBufs, ref int recvIndex, int maxBufIndex) { return TransWriteEcho(ModbusFuncCode.WriteMulRegs, recvBufs, ref recvIndex, maxBufIndex); }

        private ModbusResult TransWriteEcho(ModbusFuncCode funcCode, byte[] recvBufs, ref int recvIndex, int maxBufIndex) {
            ModbusResult result = ReadFuncCode(recvBufs, ref recvIndex, funcCode);
            // The echoed address and quantity are skipped without comparison; only their presence
            // within maxBufIndex is checked.
            if (result == ModbusResult.Ok && recvIndex + 4 > maxBufIndex) {
                result = ModbusResult.Err;
            }
            // recvIndex moves by 4 whatever the result, including after an exception reply.
            recvIndex += 4;
            return result;
        }

        /// <summary>
        /// Single writes (05 coil, 06 register): request [code][address][value], and the reply
        /// echoes it. A coil's value is 0xFF00 for on and 0 for off.
        /// </summary>
        public ModbusResult FillWriteSingle(ModbusFuncCode funcCode, byte[] sendBufs, ref int sendIndex, int address, int value, out int recvBufLen) {
            // The reply echoes code, address and value, which is 5 bytes. The value is cut to 16
            // bits when written.
            recvBufLen = sendIndex + 5;
            if (!ValidateAddress(address, 0xFFFF, 0, 0)) {
                return ModbusResult.Err;
            }
            writeByte(sendBufs, ref sendIndex, (byte)funcCode);
            writeWord(sendBufs, ref sendIndex, address);
            writeWord(sendBufs, ref sendIndex, value);
            return ModbusResult.Ok;
        }
        public ModbusResult TransWriteSingle(ModbusFuncCode funcCode, byte[] recvBufs, ref int recvIndex, int address, int value) {
            ModbusResult result = ReadFuncCode(recvBufs, ref recvIndex, funcCode);
            // The value word is read only when the address matched. The value is compared as
            // ushort because the reply carries 16 bits: value -1 matches 0xFFFF.
            if (result == ModbusResult.Ok && (readWord(recvBufs, ref recvIndex) != address || readWord(recvBufs, ref recvIndex) != (ushort)value)) {
                result = ModbusResult.Err;
            }
            return result;
        }
        /// <summary>
        /// Reads at most 125 registers with funcCode (03 holding or 04 input registers).
        /// </summary>
        public ModbusResult FillReadRegs(ModbusFuncCode funcCode, byte[] sendBufs, ref int sendIndex, int maxBufIndex, int address, int regNum, out int recvBufLen, out int readRegs) {
            // Two reply bytes are reserved for code and count. With maxBufIndex 260 and sendIndex
            // 7, (260 - 7 - 2) / 2 = 125, so up to 125 registers; recvBufLen is 7 + 2 + 2 *
            // readRegs.
            readRegs = Math.Min(regNum, Math.Min(125, (maxBufIndex - sendIndex - 2) / Helper.word_bytes));
            recvBufLen = sendIndex + 2 + readRegs * Helper.word_bytes;
            if (!ValidateAddress(readRegs, 125, 1, 0) || !ValidateAddress(address, 0xFFFF, 0, readRegs - 1)) {
                return ModbusResult.Err;
            }
            writeByte(sendBufs, ref sendIndex, (byte)funcCode);
            writeWord(sendBufs, ref sendIndex, address);
            writeWord(sendBufs, ref sendIndex, readRegs);
            return ModbusResult.Ok;
        }
        public ModbusResult TransReadRegs(ModbusFuncCode funcCode, byte[] recvBufs, ref int recvIndex, int regNum, ref ushort[] regs, int offset) {
            // The byte count must be exactly twice regNum, so regNum should be the readRegs from
            // FillReadRegs.
            ModbusResult result = ReadByteCount(recvBufs, ref recvIndex, funcCode, regNum * Helper.word_bytes);
            if (result != ModbusResult.Ok) {
                return result;
            }
            if (regs == null || regs.Length < offset + regNum) {
                // Growing keeps earlier entries, so chunks read at rising offsets build one array.
                Array.Resize(ref regs, offset + regNum);
            }
            for (int i = 0; i < regNum; i++) {
                regs[offset + i] = readWord(recvBufs, ref recvIndex);
            }
            return ModbusResult.Ok;
        }
        /// <summary>
        /// Byte form: the registers' bytes as they came (high byte first) go to regs at byte offset.
        /// </summary>
        public ModbusResult TransReadRegs(ModbusFuncCode funcCode, byte[] recvBufs, ref int recvIndex, int regNum, ref byte[] regs, int offset) {
            ModbusResult result = ReadByteCount(recvBufs, ref recvIndex, funcCode, regNum * Helper.word_bytes);
            if (result != ModbusResult.Ok) {
                return result;
            }
            // The size is counted in bytes: regNum registers need offset + 2 * regNum bytes.
            if (regs == null || regs.Length < offset + regNum * Helper.word_bytes) {
                Array.Resize(ref regs, offset + regNum * Helper.word_bytes);
            }
            Array.Copy(recvBufs, recvIndex, regs, offset, regNum * Helper.word_bytes);
            recvIndex += regNum * Helper.word_bytes;
            return ModbusResult.Ok;
        }
        /// <summary>
        /// offset is the count minus one, so the last item of a range must also fit: address 0xFFF0
        /// with 16 registers ends at 0xFFFF and passes, and 17 registers fail.
        /// </summary>
        private bool ValidateAddress(int address, int high, int low, int offset) { return address >= low && address + offset <= high; }
        /// <summary>
        /// coilIndex, regIndex and dregIndex mark where this group starts in each address list, so
        /// large groups can span several requests.
        /// Device code 0x41: request [41][n][n items of (function code, address)]: the coils (01),
        /// then the registers (03), then the double words (64), as many as fit; reply [41][byte
        /// count][per item in order: a coil's byte 0 or 1, a register's 2 bytes, a double word's 4].
        /// </summary>
        public ModbusResult FillReadGroup(byte[] sendBufs, ref int sendIndex, int sendMaxBufLen, int recvMaxBufLen, int[] coilAdd, int[] regAdd, int[] dregAdd, int coilIndex, int regIndex, int dregIndex, out int recvLen) {
            // adds, starts and codes run in parallel, indexed by k. Each item's reply is 1 << k
            // bytes: 1 for a coil, 2 for a register, 4 for a double word.
            int[][] adds = { coilAdd, regAdd, dregAdd };
            int[] starts = { coilIndex, regIndex, dregIndex };
            ModbusFuncCode[] codes = { ModbusFuncCode.ReadCoil, ModbusFuncCode.ReadReg, ModbusFuncCode.ReadDWord };
            FillCode(ModbusFuncCode.GroupRead, sendBufs, ref sendIndex, out recvLen);
            // Reserves the item-count byte, which is filled after the loop once the count is
            // known.
            int countIndex = sendIndex++;
            int items = 0;
            // Accounts for the reply's byte-count byte after the code.
            recvLen++;
            for (int k = 0; k < adds.Length; k++) {
                for (int i = starts[k]; i < adds[k].Length; i++) {
                    int retLen = 1 << k;
                    // Stops at 255 items, the most the count byte holds, or when the next 3-byte
                    // item or its reply would not fit. Setting k past the end also ends the outer
                    // loop, so no later list is started after one item fails to fit. The caller
                    // resumes from the indexes.
                    if (items == 255 || sendIndex + 3 > sendMaxBufLen || recvLen + retLen > recvMaxBufLen) {
                        k = adds.Length;
                        break;
                    }
                    if (!ValidateAddress(adds[k][i], 0xFFFF, 0, 0)) {
                        // The bytes already written stay in sendBufs, and sendIndex has already
                        // moved past them.
                        return ModbusResult.Err;
                    }
                    FillReadGroupBuf(codes[k], adds[k][i], retLen, ref sendBufs, ref sendIndex, ref recvLen);
                    items++;
                }
            }
            sendBufs[countIndex] = (byte)items;
            // When nothing fit, including when every start index is already at its list's end, the
            // result is Err.
            return items > 0 ? ModbusResult.Ok : ModbusResult.Err;
        }
        public ModbusResult TransReadGroup(byte[] recvBufs, ref int recvIndex, int recvBufMax, ref byte[] coils, ref ushort[] regs, ref uint[] dregs, ref int coilIndex, ref int regIndex, ref int dregIndex) {
            ModbusResult result = ReadFuncCode(recvBufs, ref recvIndex, ModbusFuncCode.GroupRead);
            if (result != ModbusResult.Ok) {
                return result;
            }
            // The reply's byte count marks where its data ends. A zero count or an end beyond
            // recvBufMax is rejected.
            int end = readByte(recvBufs, ref recvIndex);
            end += recvIndex;
            if (end > recvBufMax || end == recvIndex) {
                return ModbusResult.Err;
            }
            // Fills coils, then regs, then dregs, each until its array is full or the data runs
            // out, in the order FillReadGroup requested. The indexes advance so the next call
            // continues where this one stopped. A reply of one coil, one register and one double
            // word has a count of 1 + 2 + 4 = 7.
            while (coilIndex < coils.Length && recvIndex + 1 <= end) {
                coils[coilIndex++] = readByte(recvBufs, ref recvIndex);
            }
            while (regIndex < regs.Length && recvIndex + Helper.word_bytes <= end) {
                regs[regIndex++] = readWord(recvBufs, ref recvIndex);
            }
            while (dregIndex < dregs.Length && recvIndex + 4 <= end) {
                dregs[dregIndex++] = Helper.MakeUint(recvBufs, recvIndex);
                recvIndex += 4;
            }
            // Ok only when every data byte was consumed; leftover bytes mean the reply held more
            // items than the arrays had room for.
            return recvIndex == end ? ModbusResult.Ok : ModbusResult.Err;
        }
        /// <summary>
        /// 0x14 with one sub-request: [14][7][6][file][record][words]; reply [14][n + 2][n + 1][6][n
        /// bytes]. Records are 16-bit words, at most Export_Encry_Len bytes a request.
        /// </summary>
        public ModbusResult FillReadFileRecord(byte[] sendBufs, ref int sendIndex, int maxBufIndex, int fileNumber, int recordNumber, int maxReadLen, out int recvBufLen) {
            // Bytes are rounded up to whole words: maxReadLen 5 gives 3 words, and 300 is first
            // capped at 244, giving 122. The reply overhead is code, count, sub-length and
            // reference type, which is 4 bytes.
            int words = (Math.Min(maxReadLen, Export_Encry_Len) + Helper.word_bytes - 1) / Helper.word_bytes;
            recvBufLen = sendIndex + 4 + words * Helper.word_bytes;
            // words must be 1 to 122, so a maxReadLen of zero or less is refused.
            if (!ValidateAddress(words, Export_Encry_Len / Helper.word_bytes, 1, 0) || !ValidateFile(fileNumber, recordNumber, words)) {
                return ModbusResult.Err;
            }
            writeByte(sendBufs, ref sendIndex, (byte)ModbusFuncCode.ReadFile);
            // The sub-request is 7 bytes: reference type 1, then file, record and word count of 2
            // bytes each.
            writeByte(sendBufs, ref sendIndex, 7);
            WriteFileRecordHead(sendBufs, ref sendIndex, fileNumber, recordNumber, words);
            return ModbusResult.Ok;
        }

        private bool ValidateFile(int fileNumber, int recordNumber, int words) {
            // File numbers run from 1 to 0xFFFF. Records run from 0 to 0x270F, and the last word
            // read or written, recordNumber + words - 1, must stay within that bound.
            return ValidateAddress(fileNumber, 0xFFFF, 1, 0) && ValidateAddress(recordNumber, 0x270F, 0, words - 1);
        }

        private void WriteFileRecordHead(byte[] sendBufs, ref int sendIndex, int fileNumber, int recordNumber, int words) {
            writeByte(sendBufs, ref sendIndex, File_Reference_Type);
            writeWord(sendBufs, ref sendIndex, fileNumber);
            writeWord(sendBufs, ref sendIndex, recordNumber);
            writeWord(sendBufs, ref sendIndex, words);
        }
        public ModbusResult TransReadFileRecord(byte[] recvBufs, ref int recvIndex, int maxBufIndex, ref byte[] fileBufs, int fileOffset, out int readFileLen, bool encrypt, int key) {
            readFileLen = 0;
            ModbusResult result = ReadFuncCode(recvBufs, ref recvIndex, ModbusFuncCode.ReadFile);
            if (result != ModbusResult.Ok) {
                return result;
            }
            int count = readByte(recvBufs, ref recvIndex);
            // The sub-response length counts the reference byte, so len is the data size: for 244
            // data bytes the sub-length is 245 and the count 246.
            int len = readByte(recvBufs, ref recvIndex) - 1;
            // The reference byte is read only when the count matched. A sub-length of 0 makes len
            // -1, which fails here.
            if (count != len + 2 || readByte(recvBufs, ref recvIndex) != File_Reference_Type || len < 0 || recvIndex + len > maxBufIndex) {
                return ModbusResult.Err;
            }
            byte[] data = new byte[len];
            Array.Copy(recvBufs, recvIndex, data, 0, len);
            recvIndex += len;
            if (encrypt) {
                // Decryption works on a copy of the reply data, so recvBufs keeps what arrived.
                Decrypt(data, key);
            }
            readFileLen = len;
            // fileBufs is not grown and must be non-null. Data past its end is dropped, yet
            // readFileLen still reports the full len.
            Array.Copy(data, 0, fileBufs, fileOffset, Math.Min(len, fileBufs.Length - fileOffset));
            return ModbusResult.Ok;
        }
        /// <summary>
        /// When encrypt is set, the data is encrypted with key before sending, and the device must
        /// use the same key.
        /// 0x15 with one sub-request: [15][n + 7][6][file][record][n / 2 words][n bytes], n at most
        /// Export_Encry_Len (an odd tail is padded with 0); the reply echoes it.
        /// </summary>
        public ModbusResult FillWriteFileRecord(byte[] sendBufs, ref int sendIndex, int maxBufIndex, int fileNumber, int recordNumber, byte[] fileBufs, int fileOffset, out int recvBufLen, bool encrypt, int key) {
            // Nine header bytes are reserved: code, count, reference type, and file, record and
            // word count of two bytes each. With fileBufs of 1000 bytes and fileOffset 990, len is
            // 10 and words is 5. An offset at or past the end makes len 0 or less, which fails the
            // check.
            int len = Math.Min(Math.Min(Export_Encry_Len, fileBufs.Length - fileOffset), maxBufIndex - sendIndex - 9);
            int words = (len + Helper.word_bytes - 1) / Helper.word_bytes;
            recvBufLen = sendIndex + 9 + words * Helper.word_bytes;
            if (len <= 0 || !ValidateFile(fileNumber, recordNumber, words)) {
                return ModbusResult.Err;
            }
            // The new array is zero-filled, so an odd len leaves a 0 pad byte: len 5 gives 3 words
            // and 6 bytes.
            byte[] data = new byte[words * Helper.word_bytes];
            Array.Copy(fileBufs, fileOffset, data, 0, len);
            if (encrypt) {
                // The whole padded array is encrypted, the pad byte included.
                Encrypt(data, key);
            }
            writeByte(sendBufs, ref sendIndex, (byte)ModbusFuncCode.WriteFile);
            writeByte(sendBufs, ref sendIndex, 7 + data.Length);
            WriteFileRecordHead(sendBufs, ref sendIndex, fileNumber, recordNumber, words);
            write(sendBufs, ref sendIndex, data, 0, data.Length);
            return ModbusResult.Ok;
        }
        public ModbusResult TransWriteFileRecord(byte[] recvBufs, ref int recvIndex, int maxBufIndex, int fileNumber, int recordNumber, out int curWriteLen) {
            curWriteLen = 0;
            ModbusResult result = ReadFuncCode(recvBufs, ref recvIndex, ModbusFuncCode.WriteFile);
            if (result != ModbusResult.Ok) {
                return result;
            }
            int count = readByte(recvBufs, ref recvIndex);
            // Checked in order and stopping at the first mismatch: reference type, then file
            // number, then record number.
            if (readByte(recvBufs, ref recvIndex) != File_Reference_Type || readWord(recvBufs, ref recvIndex) != fileNumber || readWord(recvBufs, ref recvIndex) != recordNumber) {
                return ModbusResult.Err;
            }
            // The echoed word count sets the data length, and the count byte must equal that plus
            // the 7-byte sub-request header.
            int len = readWord(recvBufs, ref recvIndex) * Helper.word_bytes;
            if (count != len + 7 || recvIndex + len > maxBufIndex) {
                return ModbusResult.Err;
            }
            recvIndex += len;
            // The data is skipped without comparison. curWriteLen is the padded, even byte count,
            // so after an odd tail it is one more than the bytes taken from fileBufs.
            curWriteLen = len;
            return ModbusResult.Ok;
        }
    }
}
