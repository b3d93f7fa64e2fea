/*
 * Carries Modbus requests over an IDevice as MBAP-framed TCP, with the same ICommunicate
 * operations as ModbusRTU. Each public operation hands a pair of lambdas to Request. Request
 * writes the MBAP head, and the fill lambda appends the PDU through ModbusProxy. Once a complete
 * frame has been read and its transaction ID and unit ID checked, the trans lambda parses the
 * reply PDU. Bulk reads and writes loop over Request, with ModbusProxy reporting how many items
 * fit in each frame, and file transfers do the same chunk by chunk with cancellation and progress
 * reporting. One lock serializes each request with its reply, and the transaction counter and
 * receive timeout are shared by all calls.
 */
using System;
using System.Net.Sockets;

namespace Modbus
{
    /// <summary>
    /// Modbus TCP transport over any IDevice. Each frame carries an MBAP header in place of the RTU
    /// CRC.
    /// </summary>
    public class ModbusTCP : ICommunicate
    {
        /// <summary>
        /// The transport every frame goes through; Request clears its pending input before each
        /// send.
        /// </summary>
        private IDevice m_Port;
        /// <summary>
        /// Builds the MBAP head and every PDU and parses replies; protected so that subclasses can
        /// write their own PDUs inside Request.
        /// </summary>
        protected readonly ModbusProxy _proxy;
        /// <summary>
        /// Kept here as well as on the port because PollReceive takes its wait, in milliseconds,
        /// from this value.
        /// </summary>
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
            m_Port = port;
            m_Wait = wait;
            _proxy = new ModbusProxy();
            m_portLocker = new object();
            // 260 is the Modbus TCP frame limit: the 7-byte MBAP head plus a PDU of at most 253
            // bytes.
            MaxBufSize = 260;
            // Starts with the port's own timeout, so polling and socket reads begin with the same
            // wait.
            m_ReceiveTimeOut = port.ReceiveTimeOut;
        }

        /// <summary>
        /// The device the frames go over, as ModbusRTU.Serial is for a serial line.
        /// </summary>
        public IDevice Port
        {
            get
            {
                return m_Port;
            }
        }

        public WaitEvent Wait
        {
            get
            {
                return m_Wait;
            }
        }

        public int ReceiveTimeOut
        {
            get
            {
                return m_ReceiveTimeOut;
            }
            set
            {
                m_ReceiveTimeOut = value;
                // Set on the port too, so the device's own Receive and the poll in PollReceive
                // keep using one timeout.
                m_Port.ReceiveTimeOut = value;
            }
        }

        public PortType PortType
        {
            get
            {
                return PortType.Net;
            }
        }

        /// <summary>
        /// Waits up to the given number of milliseconds for bufSize bytes to become readable.
        /// A device without a socket is left to the timeout of its own Receive.
        /// </summary>
        private bool PollReceive(int milliseconds, int bufSize)
        {
            // Only a NetPort exposes a socket; for any other device, or a NetPort whose socket is
            // null, this returns true at once and the blocking Receive decides.
            Socket socket = m_Port is NetPort ? (m_Port as NetPort).Socket : null;
            // Socket.Poll takes microseconds, so a 1000 ms timeout becomes 1000000.
            return socket == null || socket.Poll(milliseconds * 1000, SelectMode.SelectRead) && socket.Available >= bufSize;
        }

        /// <summary>
        /// Takes the first str_len bytes of str and converts them into base16Data of length len.
        /// </summary>
        protected ModbusResult DataBaseCheck(byte[] str, int str_len, ref byte[] base16Data, int len)
        {
            // Two hex digits make one byte, so for len 6, as RemoteModbusTCP.RemoteLink passes for
            // a MAC, exactly 12 characters are required; otherwise base16Data is left untouched.
            if (str_len != len * 2)
            {
                return ModbusResult.Err;
            }
            // Replaced before the digits are checked, so a bad digit returns Err with base16Data
            // already holding a new, partly filled array.
            base16Data = new byte[len];
            for (int i = 0; i < str_len; i++)
            {
                if (!Uri.IsHexDigit((char)str[i]))
                {
                    return ModbusResult.Err;
                }
                // Shifts the earlier digit into the high nibble: for "1A", i=0 stores 0x01 and i=1
                // stores 0x01<<4 | 0xA = 0x1A.
                base16Data[i / 2] = (byte)(base16Data[i / 2] << 4 | Uri.FromHex((char)str[i]));
            }
            return ModbusResult.Ok;
        }

        public bool IsOpened()
        {
            return m_Port.IsOpen;
        }

        public bool Closed()
        {
            // Reports true whatever the device does.
            m_Port.Closed();
            return true;
        }

        public int Send(byte[] buffer, int offset, int length)
        {
            return m_Port.Send(buffer, offset, length);
        }

        public int Receive(byte[] buffer, int offset, int length)
        {
            return m_Port.Receive(buffer, offset, length);
        }

        protected delegate ModbusResult FillFunc(byte[] sendBuf, ref int sendIndex, out int recvLen);
        protected delegate ModbusResult TransFunc(byte[] recvBuf, ref int recvIndex);

        protected ModbusResult Request(int stationID, FillFunc fill, TransFunc trans)
        {
            // Each call gets its own pair of buffers, so callers do not share them.
            return Request(stationID, new byte[MaxBufSize], new byte[MaxBufSize], fill, trans);
        }

        /// <summary>
        /// One request and its reply under the port lock: MBAP head, the PDU from fill, then the
        /// reply's transaction id and station are checked and its PDU goes to trans.
        /// </summary>
        private ModbusResult Request(int stationID, byte[] sendBuf, byte[] recvBuf, FillFunc fill, TransFunc trans)
        {
            lock (m_portLocker)
            {
                int sendIndex = 0;
                int recvLen;
                // Starts the frame with the MBAP head for stationID; fill then appends the PDU
                // from sendIndex onward.
                _proxy.InitMBAPHead(sendBuf, ref sendIndex, stationID);
                ModbusResult result = fill(sendBuf, ref sendIndex, out recvLen);
                if (result != ModbusResult.Ok)
                {
                    return result;
                }
                // The length is filled in only after fill, once sendIndex marks the end of the
                // PDU.
                _proxy.RFillMBAPLength(sendBuf, sendIndex);
                // Wraps at 16 bits, so after 0xFFFF the next ID is 0; the counter is shared by
                // every call, and the next line stores it in the first two bytes of the head.
                m_TransactionID = (m_TransactionID + 1) & 0xFFFF;
                Helper.toBuffer(sendBuf, 0, (ushort)m_TransactionID);
                // Drops bytes left from an earlier, late reply so they are not read as part of
                // this one.
                m_Port.clear();
                if (Send(sendBuf, 0, sendIndex) != sendIndex)
                {
                    return ModbusResult.SerialErr;
                }
                int len = 0;
                // Reads until the 7-byte head is in and then until the whole frame is: bytes 4-5
                // hold the length of unit ID plus PDU, so the frame is 6 plus that value, and a
                // length of 6 means 12 bytes. The len < MBAP_HEAD_LEN test comes first, so stale
                // length bytes in a reused recvBuf are never consulted before the head arrives.
                while (len < MBAP_HEAD_LEN || len < 6 + Helper.MakeUShort(recvBuf, 4))
                {
                    // A poll that times out counts as zero bytes; each Receive may fill any
                    // remainder of the buffer, so one call can bring in the whole frame.
                    int n = PollReceive(m_ReceiveTimeOut, 1) ? Receive(recvBuf, len, recvBuf.Length - len) : 0;
                    // Gives up on a timeout or closed link, or as soon as the head is in and
                    // declares a frame longer than recvBuf, e.g. a length field of 300 with a
                    // 260-byte buffer.
                    if (n <= 0 || len + n >= MBAP_HEAD_LEN && 6 + Helper.MakeUShort(recvBuf, 4) > recvBuf.Length)
                    {
                        return ModbusResult.Err;
                    }
                    len += n;
                }
                // A reply carrying another transaction ID, such as a late reply to an earlier
                // request, is rejected as Err rather than parsed.
                if (Helper.MakeUShort(recvBuf, 0) != m_TransactionID)
                {
                    return ModbusResult.Err;
                }
                // Byte 6 of the head is the unit ID, which must echo the station the request was
                // sent to.
                if (recvBuf[MBAP_HEAD_LEN - 1] != stationID)
                {
                    return ModbusResult.Station_Err;
                }
                // trans starts at the first PDU byte, just past the 7-byte head.
                int recvIndex = MBAP_HEAD_LEN;
                return trans(recvBuf, ref recvIndex);
            }
        }

        public ModbusResult ReadID(int stationID)
        {
            return Request(stationID, (byte[] s, ref int i, out int r) => _proxy.FillReadID(s, ref i, out r), (byte[] b, ref int i) => _proxy.TransReadID(b, ref i));
        }

        public ModbusResult ReadMac(int stationID, ref byte[] byMac)
        {
            byte[] mac = byMac;
            ModbusResult result = Request(stationID, (byte[] s, ref int i, out int r) => _proxy.FillReadMacID(s, ref i, 6, out r), (byte[] b, ref int i) => _proxy.TransReadMacID(b, ref i, ref mac));
            byMac = mac;
            return result;
        }

        public ModbusResult ServoReadID(int stationID)
        {
            return Request(stationID, (byte[] s, ref int i, out int r) => _proxy.FillServoReadID(s, ref i, out r), (byte[] b, ref int i) => _proxy.TransServoReadID(b, ref i));
        }

        public ModbusResult WriteOem(int stationID, string oem, int oemlen)
        {
            return Request(stationID, (byte[] s, ref int i, out int r) => _proxy.FillWriteOem(s, ref i, oem.Substring(0, Math.Min(oemlen, oem.Length)), out r), (byte[] b, ref int i) => _proxy.TransWriteOem(b, ref i));
        }

        public ModbusResult ReadUniqueID(int stationID, ref byte[] uniqueID)
        {
            byte[] id = uniqueID;
            ModbusResult result = Request(stationID, (byte[] s, ref int i, out int r) => _proxy.FillReadUniqueID(s, ref i, id.Length, out r), (byte[] b, ref int i) => _proxy.TransReadUniqueID(b, ref i, ref id));
            uniqueID = id;
            return result;
        }

        public ModbusResult WriteCipher(int stationID, byte[] cipher)
        {
            return Request(stationID, (byte[] s, ref int i, out int r) => _proxy.FillWriteCipher(s, ref i, cipher, out r), (byte[] b, ref int i) => _proxy.TransWriteCipher(b, ref i));
        }

        public ModbusResult ReadCoil(int stationID, int address, ref byte coil)
        {
            byte[] coils = new byte[1];
            ModbusResult result = ReadCoils(stationID, address, 1, ref coils);
            // Only bit 0 of the first packed byte belongs to the single coil read through
            // ReadCoils.
            coil = (byte)(coils[0] & 1);
            return result;
        }

        public ModbusResult ReadCoils(int stationID, int address, int coilCount, ref byte[] coils)
        {
            byte[] buffer = coils;
            int done = 0, count = 0;
            ModbusResult result;
            // A do-while, so a coilCount of 0 still sends one request; the loop ends on the first
            // failure or once every coil is read, and chunks already read stay in buffer either
            // way.
            do
            {
                // fill runs before trans inside the same Request, so trans sees the count fill
                // just chose for this frame; coils are packed Helper.byte_bits to a byte, so a
                // chunk starting at coil done writes from byte done / Helper.byte_bits.
                result = Request(stationID, (byte[] s, ref int i, out int r) => _proxy.FillReadCoils(s, ref i, MaxBufSize, address + done, coilCount - done, out r, out count), (byte[] b, ref int i) => _proxy.TransReadColis(b, ref i, count, ref buffer, done / Helper.byte_bits));
                done += count;
            } while (result == ModbusResult.Ok && done < coilCount);
            coils = buffer;
            return result;
        }

        public ModbusResult ReadReg(int stationID, ModbusFuncCode funcCode, int address, ref ushort word)
        {
            ushort[] regs = new ushort[1];
            ModbusResult result = ReadRegs(stationID, funcCode, address, ref regs);
            word = regs[0];
            return result;
        }

        public ModbusResult ReadRegs(int stationID, ModbusFuncCode funcCode, int address, ref ushort[] regBuffer)
        {
            ushort[] buffer = regBuffer;
            int done = 0, count = 0;
            ModbusResult result;
            // As in ReadCoils, an empty regBuffer still sends one request.
            do
            {
                // How many registers are read comes from regBuffer's length, not from an argument,
                // so the caller sizes the array; each chunk continues at address + done and fills
                // from index done.
                result = Request(stationID, (byte[] s, ref int i, out int r) => _proxy.FillReadRegs(funcCode, s, ref i, MaxBufSize, address + done, buffer.Length - done, out r, out count), (byte[] b, ref int i) => _proxy.TransReadRegs(funcCode, b, ref i, count, ref buffer, done));
                done += count;
            } while (result == ModbusResult.Ok && done < buffer.Length);
            regBuffer = buffer;
            return result;
        }

        /// <summary>
        /// Reads coils, registers and 32-bit double registers in one call. Each address array pairs
        /// with the matching ref output array.
        /// </summary>
        public ModbusResult ReadGroup(int stationID, int[] coilAdd, int[] regAdd, int[] dregAdd, ref byte[] coils, ref ushort[] regs, ref uint[] dregs)
        {
            // Null address lists count as empty, so only the other kinds are read.
            int[] coilList = coilAdd ?? new int[0], regList = regAdd ?? new int[0], dregList = dregAdd ?? new int[0];
            byte[] coilBuf = new byte[coilList.Length];
            ushort[] regBuf = new ushort[regList.Length];
            uint[] dregBuf = new uint[dregList.Length];
            int coilIndex = 0, regIndex = 0, dregIndex = 0;
            ModbusResult result;
            do
            {
                // TransReadGroup advances the three captured indices through ref, so the next fill
                // resumes where the last reply stopped; the loop ends when they together reach the
                // total number of addresses.
                result = Request(stationID, (byte[] s, ref int i, out int r) => _proxy.FillReadGroup(s, ref i, MaxBufSize, MaxBufSize, coilList, regList, dregList, coilIndex, regIndex, dregIndex, out r), (byte[] b, ref int i) => _proxy.TransReadGroup(b, ref i, MaxBufSize, ref coilBuf, ref regBuf, ref dregBuf, ref coilIndex, ref regIndex, ref dregIndex));
            } while (result == ModbusResult.Ok && coilIndex + regIndex + dregIndex < coilBuf.Length + regBuf.Length + dregBuf.Length);
            coils = coilBuf;
            regs = regBuf;
            dregs = dregBuf;
            return result;
        }

        public ModbusResult WriteCoil(int stationID, int address, byte coil)
        {
            // Modbus encodes a single coil ON as 0xFF00 and OFF as 0x0000, so any nonzero coil
            // byte writes ON.
            return WriteSingle(stationID, ModbusFuncCode.WriteSingleCoil, address, coil != 0 ? 0xFF00 : 0);
        }

        public ModbusResult WriteCoils(int stationID, int address, int coilNum, byte[] coils)
        {
            int done = 0, count = 0;
            ModbusResult result;
            do
            {
                // Each chunk writes the coils left after done, starting at address + done and
                // taking coils from packed byte done / Helper.byte_bits; fill sets count to the
                // number that fit.
                result = Request(stationID, (byte[] s, ref int i, out int r) => _proxy.FillWriteCoils(s, ref i, MaxBufSize, address + done, coilNum - done, coils, done / Helper.byte_bits, out r, out count), (byte[] b, ref int i) => _proxy.TransWriteCoils(b, ref i, MaxBufSize));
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
            return Request(stationID, (byte[] s, ref int i, out int r) => _proxy.FillWriteSingle(funcCode, s, ref i, address, value, out r), (byte[] b, ref int i) => _proxy.TransWriteSingle(funcCode, b, ref i, address, value));
        }

        public ModbusResult WriteRegs(int stationID, int address, int regNums, ushort[] regs)
        {
            int done = 0, count = 0;
            ModbusResult result;
            do
            {
                // Same chunking for registers: regs is indexed by done directly, and a regNums of
                // 0 still sends one request.
                result = Request(stationID, (byte[] s, ref int i, out int r) => _proxy.FillWriteRegs(s, ref i, MaxBufSize, address + done, regNums - done, regs, done, out r, out count), (byte[] b, ref int i) => _proxy.TransWriteRegs(b, ref i, MaxBufSize));
                done += count;
            } while (result == ModbusResult.Ok && done < regNums);
            return result;
        }

        /// <summary>
        /// Helper for one chunk of ReadFile. The order of its parameters differs from
        /// ModbusRTU.ReadFileS: readLen comes after fileOffset.
        /// </summary>
        private ModbusResult ReadFileS(int stationID, byte[] sendBuf, int sendLen, byte[] recvBuf, int recvSize, ref byte[] fileBuf, int fileOffset, out int readLen, bool encrypt, int key)
        {
            readLen = 0;
            byte[] file = fileBuf;
            int len = 0;
            ModbusResult result = Request(stationID, sendBuf, recvBuf, (byte[] s, ref int i, out int r) => Filled(sendLen, recvSize, ref i, out r), (byte[] b, ref int i) => _proxy.TransReadFileRecord(b, ref i, recvSize, ref file, fileOffset, out len, encrypt, key));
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

        /// <summary>
        /// Reads a whole file into FileBuf and reports progress through report. key applies only
        /// when encrypt is set.
        /// </summary>
        public ModbusResult ReadFile(int stationID, int FileID, ref byte[] FileBuf, Common.ReportProgressDelegate report, bool encrypt, int key)
        {
            byte[] sendBuf = new byte[MaxBufSize], recvBuf = new byte[MaxBufSize];
            // An empty FileBuf returns Ok without any request; the len from each chunk advances
            // done.
            for (int done = 0, len = 0; done < FileBuf.Length; done += len)
            {
                // Checked before every chunk, so a cancel stops between frames and leaves the
                // bytes read so far in FileBuf.
                if (m_Wait.IsCancelled())
                {
                    return ModbusResult.Cancelled;
                }
                int sendLen = 0, recvLen;
                // The request is built here in the reused sendBuf; Request writes the head at the
                // start again and Filled then moves sendIndex to the end of this PDU, so the
                // record request is kept.
                _proxy.InitMBAPHead(sendBuf, ref sendLen, stationID);
                // The file position is given in units of Helper.word_bytes, so the byte offset
                // done is divided by it; recvLen is the reply size ReadFileS will expect.
                ModbusResult result = _proxy.FillReadFileRecord(sendBuf, ref sendLen, MaxBufSize, FileID, done / Helper.word_bytes, FileBuf.Length - done, out recvLen);
                if (result == ModbusResult.Ok)
                {
                    result = ReadFileS(stationID, sendBuf, sendLen, recvBuf, recvLen, ref FileBuf, done, out len, encrypt, key);
                }
                // A chunk that succeeds with no bytes becomes Err, since done would never advance
                // and the loop would not end.
                if (result != ModbusResult.Ok || len == 0)
                {
                    return result == ModbusResult.Ok ? ModbusResult.Err : result;
                }
                // Capped at FileBuf.Length in case a chunk reports more bytes than remained.
                report?.Invoke(Math.Min(done + len, FileBuf.Length), FileBuf.Length);
            }
            return ModbusResult.Ok;
        }

        /// <summary>
        /// Helper for one chunk of WriteFile. It returns the number of bytes sent in writtenLen.
        /// </summary>
        private ModbusResult WriteFileS(int stationID, int fileNum, int fileOffset, byte[] sendBuf, int sendSize, byte[] recvBuf, int recvSize, out int writtenLen, byte[] fileBuf, int fileLen, bool encrypt, int key)
        {
            writtenLen = 0;
            int len = 0;
            // FillWriteFileRecord takes its data from fileBuf at fileOffset, and
            // TransWriteFileRecord reports through len how many bytes were written, which
            // WriteFile adds to done.
            ModbusResult result = Request(stationID, sendBuf, recvBuf, (byte[] s, ref int i, out int r) => _proxy.FillWriteFileRecord(s, ref i, sendSize, fileNum, fileOffset / Helper.word_bytes, fileBuf, fileOffset, out r, encrypt, key), (byte[] b, ref int i) => _proxy.TransWriteFileRecord(b, ref i, recvSize, fileNum, fileOffset / Helper.word_bytes, out len));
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
                // The full MaxBufSize is passed as both the send and the receive limit for each
                // chunk.
                ModbusResult result = WriteFileS(stationID, FileNum, done, sendBuf, MaxBufSize, recvBuf, MaxBufSize, out len, FileBuf, FileBuf.Length, encrypt, key);
                // As in ReadFile, Ok with zero bytes written becomes Err so the loop cannot stall.
                if (result != ModbusResult.Ok || len == 0)
                {
                    return result == ModbusResult.Ok ? ModbusResult.Err : result;
                }
                report?.Invoke(Math.Min(done + len, FileBuf.Length), FileBuf.Length);
            }
            return ModbusResult.Ok;
        }
    }
}
