/*
 * Acts as a Modbus RTU master over a Serial port, turning each read or write call into one or more
 * request and reply exchanges. Every operation hands Request two steps: a fill step that writes
 * the request PDU into the send buffer, and a trans step that decodes the reply. Request adds the
 * station byte and CRC, sends the frame and reads the reply back, then checks its length, CRC and
 * station before trans runs. Operations too large for one 256-byte frame loop, advancing a running
 * offset by the count that fill reports. All exchanges share one lock and one proxy, and the file
 * transfers check m_Wait for cancellation between chunks.
 */
using System;

namespace Modbus
{
    public class ModbusRTU : ICommunicate
    {
        private Serial m_Serial;
        /// <summary>
        /// Held for a whole request and reply inside Request, so exchanges from different threads
        /// never interleave their bytes on the port.
        /// </summary>
        private object m_portLocker;

        /// <summary>
        /// Size of the CRC that ends every RTU frame; chunked requests pass MaxBufSize - Crc_Len as
        /// the room left for station and PDU.
        /// </summary>
        public static readonly int Crc_Len = 2;

        /// <summary>
        /// Size of every send and receive buffer, set to 256 in the constructor, which is the
        /// largest Modbus RTU frame.
        /// </summary>
        public readonly int MaxBufSize;
        /// <summary>
        /// Encodes request PDUs and decodes replies for every operation; Request also uses it for
        /// the station byte and the CRC.
        /// </summary>
        private ModbusProxy m_modbusProxy;
        /// <summary>
        /// Polled by ReadFile and WriteFile before each chunk, so a long transfer can stop with
        /// Cancelled.
        /// </summary>
        private WaitEvent m_Wait;

        public ModbusRTU(Serial serial, WaitEvent wait)
        {
            m_Serial = serial;
            m_Wait = wait;
            m_modbusProxy = new ModbusProxy();
            m_portLocker = new object();
            MaxBufSize = 256;
        }

        public Serial Serial
        {
            get
            {
                return m_Serial;
            }
        }

        public WaitEvent Wait
        {
            get
            {
                return m_Wait;
            }
        }

        /// <summary>
        /// Reads and writes the timeout of the wrapped Serial, so it also bounds each Receive
        /// inside Request.
        /// </summary>
        public int ReceiveTimeOut
        {
            get
            {
                return m_Serial.ReceiveTimeOut;
            }
            set
            {
                m_Serial.ReceiveTimeOut = value;
            }
        }

        public bool IsOpened()
        {
            return m_Serial.IsOpen;
        }

        public PortType PortType
        {
            get
            {
                return PortType.Serial;
            }
        }

        public bool Closed()
        {
            m_Serial.Closed();
            return true;
        }

        public int Send(byte[] buffer, int offset, int length)
        {
            return m_Serial.Send(buffer, offset, length);
        }

        public int Receive(byte[] buffer, int offset, int length)
        {
            return m_Serial.Receive(buffer, offset, length);
        }

        /// <summary>
        /// fill writes the request PDU after the station byte and advances sendIndex. It sets
        /// recvLen to the length of the expected normal reply without its CRC, and a non-Ok result
        /// stops the request before anything is sent.
        /// </summary>
        private delegate ModbusResult FillFunc(byte[] sendBuf, ref int sendIndex, out int recvLen);
        /// <summary>
        /// trans decodes the reply starting at index 1, just past the station byte, and its result
        /// becomes the result of Request.
        /// </summary>
        private delegate ModbusResult TransFunc(byte[] recvBuf, ref int recvIndex);

        private ModbusResult Request(int stationID, FillFunc fill, TransFunc trans)
        {
            // Allocates a fresh pair of MaxBufSize buffers on each call; ReadFile and WriteFile
            // use the other overload to reuse theirs across chunks.
            return Request(stationID, new byte[MaxBufSize], new byte[MaxBufSize], fill, trans);
        }

        /// <summary>
        /// One request and its reply under the port lock: station, the PDU from fill and the CRC;
        /// the reply's CRC and station are checked and its PDU goes to trans.
        /// </summary>
        private ModbusResult Request(int stationID, byte[] sendBuf, byte[] recvBuf, FillFunc fill, TransFunc trans)
        {
            lock (m_portLocker)
            {
                int sendIndex = 0;
                int recvLen;
                // The station address goes first, so fill continues at index 1.
                m_modbusProxy.writeByte(sendBuf, ref sendIndex, stationID);
                ModbusResult result = fill(sendBuf, ref sendIndex, out recvLen);
                if (result != ModbusResult.Ok)
                {
                    return result;
                }
                // The CRC over everything written so far is appended at sendIndex, which then
                // marks the frame length to send.
                m_modbusProxy.writeCrc(sendBuf, ref sendIndex);
                // Drops bytes left from an earlier exchange so they are not taken for the head of
                // this reply.
                m_Serial.clear();
                // A short write counts as a serial error, and no reply is read.
                if (Send(sendBuf, 0, sendIndex) != sendIndex)
                {
                    return ModbusResult.SerialErr;
                }
                // An exception reply is 5 bytes long: its head tells it from the expected reply.
                int len = Receive(recvBuf, 0, 3);
                // The second byte is the function code; with its top bit set, the frame is
                // station, code, exception code and CRC. Example: recvLen 7 gives frameLen 9, so 6
                // more bytes are read after the 3-byte head.
                int frameLen = (recvBuf[1] & 0x80) != 0 ? 5 : recvLen + Crc_Len;
                // If the head came back short, no second read is made and the length check below
                // fails.
                if (len == 3)
                {
                    len += Receive(recvBuf, 3, frameLen - 3);
                }
                // Fewer bytes than expected, from a timeout or a short reply, gives Err without
                // checking CRC or station.
                if (len < frameLen)
                {
                    return ModbusResult.Err;
                }
                // The received CRC is saved, then writeCrc computes the CRC of the bytes before it
                // and writes it over the same two positions. A match means the frame is intact,
                // and recvBuf then holds the computed CRC.
                byte crcLo = recvBuf[len - 2], crcHi = recvBuf[len - 1];
                int crcIndex = len - Crc_Len;
                m_modbusProxy.writeCrc(recvBuf, ref crcIndex);
                if (recvBuf[len - 2] != crcLo || recvBuf[len - 1] != crcHi)
                {
                    return ModbusResult.CrcErr;
                }
                // Checked only after the CRC, so a corrupted frame reports CrcErr rather than
                // Station_Err.
                if (recvBuf[0] != stationID)
                {
                    return ModbusResult.Station_Err;
                }
                int recvIndex = 1;
                return trans(recvBuf, ref recvIndex);
            }
        }

        public ModbusResult ReadID(int stationID)
        {
            return Request(stationID, (byte[] s, ref int i, out int r) => m_modbusProxy.FillReadID(s, ref i, out r), (byte[] b, ref int i) => m_modbusProxy.TransReadID(b, ref i));
        }

        public ModbusResult ServoReadID(int stationID)
        {
            return Request(stationID, (byte[] s, ref int i, out int r) => m_modbusProxy.FillServoReadID(s, ref i, out r), (byte[] b, ref int i) => m_modbusProxy.TransServoReadID(b, ref i));
        }

        /// <summary>
        /// Only the first oemlen characters are sent, or the whole string when it is shorter.
        /// </summary>
        public ModbusResult WriteOem(int stationID, string oem, int oemlen)
        {
            return Request(stationID, (byte[] s, ref int i, out int r) => m_modbusProxy.FillWriteOem(s, ref i, oem.Substring(0, Math.Min(oemlen, oem.Length)), out r), (byte[] b, ref int i) => m_modbusProxy.TransWriteOem(b, ref i));
        }

        public ModbusResult ReadUniqueID(int stationID, ref byte[] uniqueID)
        {
            // A ref parameter cannot be used inside a lambda, so the array goes through a local
            // and is copied back after the request whatever the result.
            byte[] id = uniqueID;
            ModbusResult result = Request(stationID, (byte[] s, ref int i, out int r) => m_modbusProxy.FillReadUniqueID(s, ref i, id.Length, out r), (byte[] b, ref int i) => m_modbusProxy.TransReadUniqueID(b, ref i, ref id));
            uniqueID = id;
            return result;
        }

        public ModbusResult WriteCipher(int stationID, byte[] cipher)
        {
            return Request(stationID, (byte[] s, ref int i, out int r) => m_modbusProxy.FillWriteCipher(s, ref i, cipher, out r), (byte[] b, ref int i) => m_modbusProxy.TransWriteCipher(b, ref i));
        }

        public ModbusResult ReadMac(int stationID, ref byte[] byMac)
        {
            byte[] mac = byMac;
            // Always asks for 6 bytes, the size of a MAC address, and returns them through a local
            // as ReadUniqueID does.
            ModbusResult result = Request(stationID, (byte[] s, ref int i, out int r) => m_modbusProxy.FillReadMacID(s, ref i, 6, out r), (byte[] b, ref int i) => m_modbusProxy.TransReadMacID(b, ref i, ref mac));
            byMac = mac;
            return result;
        }

        public ModbusResult ReadCoil(int stationID, int address, ref byte coil)
        {
            // Reads a one-coil chunk and keeps only bit 0 of the first byte; coil is set even when
            // the result is not Ok.
            byte[] coils = new byte[1];
            ModbusResult result = ReadCoils(stationID, address, 1, ref coils);
            coil = (byte)(coils[0] & 1);
            return result;
        }

        public ModbusResult ReadCoils(int stationID, int address, int coilCount, ref byte[] coils)
        {
            byte[] buffer = coils;
            int done = 0, count = 0;
            ModbusResult result;
            do
            {
                // fill picks how many coils fit in MaxBufSize - Crc_Len and reports that number in
                // count. trans runs after fill within the same Request, so it sees that count and
                // writes bits from byte done / Helper.byte_bits of buffer. The lambdas capture
                // done and count, so each pass sees the updated values.
                result = Request(stationID, (byte[] s, ref int i, out int r) => m_modbusProxy.FillReadCoils(s, ref i, MaxBufSize - Crc_Len, address + done, coilCount - done, out r, out count), (byte[] b, ref int i) => m_modbusProxy.TransReadColis(b, ref i, count, ref buffer, done / Helper.byte_bits));
                done += count;
            } while (result == ModbusResult.Ok && done < coilCount);
            coils = buffer;
            return result;
        }

        public ModbusResult ReadReg(int stationID, ModbusFuncCode funcCode, int address, ref ushort word)
        {
            ushort[] regs = new ushort[1];
            // ReadRegs takes its count from the array length, so a one-element array reads exactly
            // one register.
            ModbusResult result = ReadRegs(stationID, funcCode, address, ref regs);
            word = regs[0];
            return result;
        }

        public ModbusResult ReadRegs(int stationID, ModbusFuncCode funcCode, int address, ref ushort[] regBuffer)
        {
            ushort[] buffer = regBuffer;
            int done = 0, count = 0;
            ModbusResult result;
            do
            {
                // Same chunking as ReadCoils, but the register count comes from buffer.Length and
                // done is passed unchanged as the register index.
                result = Request(stationID, (byte[] s, ref int i, out int r) => m_modbusProxy.FillReadRegs(funcCode, s, ref i, MaxBufSize - Crc_Len, address + done, buffer.Length - done, out r, out count), (byte[] b, ref int i) => m_modbusProxy.TransReadRegs(funcCode, b, ref i, count, ref buffer, done));
                done += count;
            } while (result == ModbusResult.Ok && done < buffer.Length);
            regBuffer = buffer;
            return result;
        }

        public ModbusResult ReadGroup(int stationID, int[] coilAdd, int[] regAdd, int[] dregAdd, ref byte[] coils, ref ushort[] regs, ref uint[] dregs)
        {
            // Null address lists count as empty. The output arrays are sized from the lists and
            // replace the caller's arrays even on failure.
            int[] coilList = coilAdd ?? new int[0], regList = regAdd ?? new int[0], dregList = dregAdd ?? new int[0];
            byte[] coilBuf = new byte[coilList.Length];
            ushort[] regBuf = new ushort[regList.Length];
            uint[] dregBuf = new uint[dregList.Length];
            int coilIndex = 0, regIndex = 0, dregIndex = 0;
            ModbusResult result;
            do
            {
                // trans advances coilIndex, regIndex and dregIndex through ref as it stores
                // values, and fill reads them so the next request starts after the last stored
                // entry. The loop runs until the three indexes together reach the total number of
                // entries. With all lists empty, the do loop still sends one request.
                result = Request(stationID, (byte[] s, ref int i, out int r) => m_modbusProxy.FillReadGroup(s, ref i, MaxBufSize - Crc_Len, MaxBufSize - Crc_Len, coilList, regList, dregList, coilIndex, regIndex, dregIndex, out r), (byte[] b, ref int i) => m_modbusProxy.TransReadGroup(b, ref i, MaxBufSize - Crc_Len, ref coilBuf, ref regBuf, ref dregBuf, ref coilIndex, ref regIndex, ref dregIndex));
            } while (result == ModbusResult.Ok && coilIndex + regIndex + dregIndex < coilBuf.Length + regBuf.Length + dregBuf.Length);
            coils = coilBuf;
            regs = regBuf;
            dregs = dregBuf;
            return result;
        }

        public ModbusResult WriteCoil(int stationID, int address, byte coil)
        {
            // Modbus single-coil writes encode on as 0xFF00 and off as 0; any nonzero coil counts
            // as on.
            return WriteSingle(stationID, ModbusFuncCode.WriteSingleCoil, address, coil != 0 ? 0xFF00 : 0);
        }

        public ModbusResult WriteCoils(int stationID, int address, int coilNum, byte[] coils)
        {
            int done = 0, count = 0;
            ModbusResult result;
            do
            {
                // Each pass sends as many coils as fit in MaxBufSize - Crc_Len, taking bits from
                // byte done / Helper.byte_bits of coils, and fill reports the number sent in
                // count.
                result = Request(stationID, (byte[] s, ref int i, out int r) => m_modbusProxy.FillWriteCoils(s, ref i, MaxBufSize - Crc_Len, address + done, coilNum - done, coils, done / Helper.byte_bits, out r, out count), (byte[] b, ref int i) => m_modbusProxy.TransWriteCoils(b, ref i, MaxBufSize - Crc_Len));
                done += count;
            } while (result == ModbusResult.Ok && done < coilNum);
            return result;
        }

        public ModbusResult WriteReg(int stationID, int address, ushort reg)
        {
            return WriteSingle(stationID, ModbusFuncCode.WriteSingleReg, address, reg);
        }

        private ModbusResult WriteSingle(int stationID, ModbusFuncCode funcCode, int address, int value)
        {
            // trans receives the written address and value as well as the reply.
            return Request(stationID, (byte[] s, ref int i, out int r) => m_modbusProxy.FillWriteSingle(funcCode, s, ref i, address, value, out r), (byte[] b, ref int i) => m_modbusProxy.TransWriteSingle(funcCode, b, ref i, address, value));
        }

        public ModbusResult WriteRegs(int stationID, int address, int regNums, ushort[] regs)
        {
            int done = 0, count = 0;
            ModbusResult result;
            do
            {
                // Same loop as WriteCoils; regs is indexed by register, so done is passed
                // unchanged as the start index.
                result = Request(stationID, (byte[] s, ref int i, out int r) => m_modbusProxy.FillWriteRegs(s, ref i, MaxBufSize - Crc_Len, address + done, regNums - done, regs, done, out r, out count), (byte[] b, ref int i) => m_modbusProxy.TransWriteRegs(b, ref i, MaxBufSize - Crc_Len));
                done += count;
            } while (result == ModbusResult.Ok && done < regNums);
            return result;
        }

        private ModbusResult ReadFileS(int stationID, byte[] sendBuf, int sendLen, byte[] recvBuf, int recvSize, out int readLen, ref byte[] fileBuf, int fileOffset, bool encrypt, int key)
        {
            readLen = 0;
            byte[] file = fileBuf;
            int len = 0;
            // The request is already in sendBuf, so Filled only moves sendIndex to its end and
            // sets the reply length. Request rewrites the same station byte at index 0 and appends
            // the CRC, and trans reports in len how many file bytes it read.
            ModbusResult result = Request(stationID, sendBuf, recvBuf, (byte[] s, ref int i, out int r) => Filled(sendLen, recvSize, ref i, out r), (byte[] b, ref int i) => m_modbusProxy.TransReadFileRecord(b, ref i, recvSize, ref file, fileOffset, out len, encrypt, key));
            readLen = len;
            fileBuf = file;
            return result;
        }

        /// <summary>
        /// Fill step for a request already built in the send buffer.
        /// </summary>
        private static ModbusResult Filled(int sendLen, int recvLen, ref int sendIndex, out int recvBufLen)
        {
            sendIndex = sendLen;
            recvBufLen = recvLen;
            return ModbusResult.Ok;
        }

        public ModbusResult ReadFile(int stationID, int FileID, ref byte[] FileBuf, Common.ReportProgressDelegate report, bool encrypt, int key)
        {
            // Both buffers are allocated once and reused for every chunk.
            byte[] sendBuf = new byte[MaxBufSize], recvBuf = new byte[MaxBufSize];
            // done counts the bytes of FileBuf filled so far and advances by each chunk's len.
            for (int done = 0, len = 0; done < FileBuf.Length; done += len)
            {
                if (m_Wait.IsCancelled())
                {
                    return ModbusResult.Cancelled;
                }
                int sendLen = 0, recvLen;
                m_modbusProxy.writeByte(sendBuf, ref sendLen, stationID);
                // Record numbers count words, so the byte offset done becomes done /
                // Helper.word_bytes, and the bytes still wanted bound the request.
                ModbusResult result = m_modbusProxy.FillReadFileRecord(sendBuf, ref sendLen, MaxBufSize - Crc_Len, FileID, done / Helper.word_bytes, FileBuf.Length - done, out recvLen);
                if (result == ModbusResult.Ok)
                {
                    result = ReadFileS(stationID, sendBuf, sendLen, recvBuf, recvLen, out len, ref FileBuf, done, encrypt, key);
                }
                // A chunk that reads nothing yet returns Ok ends the transfer as Err, so the loop
                // never repeats the same offset forever.
                if (result != ModbusResult.Ok || len == 0)
                {
                    return result == ModbusResult.Ok ? ModbusResult.Err : result;
                }
                // Progress is clamped to the file length in case the last chunk reports more bytes
                // than remain.
                report?.Invoke(Math.Min(done + len, FileBuf.Length), FileBuf.Length);
            }
            return ModbusResult.Ok;
        }

        private ModbusResult WriteFileS(int stationID, int fileNum, int fileOffset, byte[] sendBuf, int sendSize, byte[] recvBuf, int recvSize, out int writtenLen, byte[] fileBuf, int fileLen, bool encrypt, int key)
        {
            writtenLen = 0;
            int len = 0;
            // fileOffset in bytes picks where in fileBuf the chunk data starts, and fileOffset /
            // Helper.word_bytes is the record number put in the request.
            ModbusResult result = Request(stationID, sendBuf, recvBuf, (byte[] s, ref int i, out int r) => m_modbusProxy.FillWriteFileRecord(s, ref i, sendSize, fileNum, fileOffset / Helper.word_bytes, fileBuf, fileOffset, out r, encrypt, key), (byte[] b, ref int i) => m_modbusProxy.TransWriteFileRecord(b, ref i, recvSize, fileNum, fileOffset / Helper.word_bytes, out len));
            writtenLen = len;
            return result;
        }

        public ModbusResult WriteFile(int stationID, int FileNum, byte[] FileBuf, Common.ReportProgressDelegate report, bool encrypt, int key)
        {
            byte[] sendBuf = new byte[MaxBufSize], recvBuf = new byte[MaxBufSize];
            for (int done = 0, len = 0; done < FileBuf.Length; done += len)
            {
                if (m_Wait.IsCancelled())
                {
                    return ModbusResult.Cancelled;
                }
                // Each chunk gets MaxBufSize - Crc_Len bytes of request room and a full MaxBufSize
                // reply buffer, and len comes back from trans.
                ModbusResult result = WriteFileS(stationID, FileNum, done, sendBuf, MaxBufSize - Crc_Len, recvBuf, MaxBufSize, out len, FileBuf, FileBuf.Length, encrypt, key);
                if (result != ModbusResult.Ok || len == 0)
                {
                    return result == ModbusResult.Ok ? ModbusResult.Err : result;
                }
                report?.Invoke(Math.Min(done + len, FileBuf.Length), FileBuf.Length);
            }
            return ModbusResult.Ok;
        }

        private void AESBuffer(byte[] FileBuf, int key, int len)
        {
        }

        private ModbusResult DataBaseCheck(byte[] str, int str_len, ref byte[] base16Data, int len)
        {
            return default(ModbusResult);
        }
    }
}
