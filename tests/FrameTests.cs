/*
 * Unit tests of the Modbus frame layer, each checked against literal bytes. ModbusProxy's Fill
 * methods build requests and its Trans methods check replies; the tests also cover the MBAP
 * helpers, the record encryption, Helper's conversions and WaitEvent. Requests are built into a
 * buffer through an index passed by ref, which each step advances, so a test resets index before
 * each new frame: 7 starts after an MBAP head, and 1 after an RTU station byte. One test runs a
 * whole ModbusTCP read through Replay, which answers with a fixed reply, to show that a reply from
 * the wrong station is refused.
 */
using System;
using System.Linq;
using Modbus;
using Xunit;

namespace Tests
{
    public class FrameTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so this proxy carries no state
        /// from one test to the next.
        /// </summary>
        private readonly ModbusProxy proxy = new ModbusProxy();

        /// <summary>
        /// Turns spaced hex such as "01 03" into bytes, so that the expected frames can be written
        /// as they appear on the wire.
        /// </summary>
        private static byte[] Bytes(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

        [Fact]
        public void RtuReadHoldingRegistersRequestMatchesSpec()
        {
            byte[] buf = new byte[256];
            int index = 0, recvLen, regs;
            // The station byte goes first. FillReadRegs then appends function 03, start 0000 and
            // count 0002, and writeCrc appends the CRC low byte first, C4 0B.
            proxy.writeByte(buf, ref index, 1);
            Assert.Equal(ModbusResult.Ok, proxy.FillReadRegs(ModbusFuncCode.ReadReg, buf, ref index, 254, 0, 2, out recvLen, out regs));
            proxy.writeCrc(buf, ref index);
            Assert.Equal(Bytes("01 03 00 00 00 02 C4 0B"), buf.Take(index));
            Assert.Equal(2, regs);
            Assert.Equal(1 + 2 + 4, recvLen);
        }

        [Fact]
        public void TcpWriteCoilsRequestHasMbapHead()
        {
            byte[] buf = new byte[260];
            int index = 0, recvLen, coils;
            // InitMBAPHead leaves the length field open and RFillMBAPLength fills it once the PDU
            // is complete. The length here is 9: unit id 1 + function 1 + address 2 + count 2 +
            // byte count 1 + data 2.
            proxy.InitMBAPHead(buf, ref index, 0x11);
            // Ten coils need two data bytes, taken least significant bit first from CD 01. That is
            // why the byte count is 02.
            Assert.Equal(ModbusResult.Ok, proxy.FillWriteCoils(buf, ref index, 260, 0x13, 10, new byte[] { 0xCD, 0x01 }, 0, out recvLen, out coils));
            proxy.RFillMBAPLength(buf, index);
            Assert.Equal(Bytes("0000 0000 0009 11 0F 0013 000A 02 CD01"), buf.Take(index));
        }

        [Fact]
        public void RequestsAreSplitAndBounded()
        {
            byte[] buf = new byte[260];
            int index = 7, recvLen, count;
            // The count out value is how many elements fit into one request, which is what lets a
            // larger job be split. A read of 300 input registers is cut to 125, 5000 coils to 2000
            // and a write of 200 registers to 123, the Modbus limits for these functions.
            proxy.FillReadRegs(ModbusFuncCode.ReadInputReg, buf, ref index, 260, 0, 300, out recvLen, out count);
            Assert.Equal(125, count);
            index = 7;
            proxy.FillReadCoils(buf, ref index, 260, 0, 5000, out recvLen, out count);
            Assert.Equal(2000, count);
            index = 1;
            proxy.FillWriteRegs(buf, ref index, 254, 0, 200, new ushort[200], 0, out recvLen, out count);
            Assert.Equal(123, count);
            index = 1;
            // Two registers starting at 0xFFFF would run past the last address, so the frame is
            // refused. A coil count of zero and an OEM text of this length are refused in the same
            // way.
            Assert.Equal(ModbusResult.Err, proxy.FillReadRegs(ModbusFuncCode.ReadReg, buf, ref index, 254, 0xFFFF, 2, out recvLen, out count));
            Assert.Equal(ModbusResult.Err, proxy.FillReadCoils(buf, ref index, 254, 0, 0, out recvLen, out count));
            Assert.Equal(ModbusResult.Err, proxy.FillWriteOem(buf, ref index, "TOO-LONG-OEM", out recvLen));
        }

        [Fact]
        public void RepliesAreChecked()
        {
            ushort[] regs = new ushort[2];
            int index = 0;
            // A function code with its high bit set (0x83 for function 03) is an exception reply
            // and comes back as that code cast to ModbusResult. A reply naming another function
            // (04), or holding one register when two were asked, gives Err.
            Assert.Equal((ModbusResult)0x83, proxy.TransReadRegs(ModbusFuncCode.ReadReg, Bytes("83 02"), ref index, 2, ref regs, 0));
            index = 0;
            Assert.Equal(ModbusResult.Err, proxy.TransReadRegs(ModbusFuncCode.ReadReg, Bytes("04 04 0001 0002"), ref index, 2, ref regs, 0));
            index = 0;
            Assert.Equal(ModbusResult.Err, proxy.TransReadRegs(ModbusFuncCode.ReadReg, Bytes("03 02 0001"), ref index, 2, ref regs, 0));
            index = 0;
            // Register values are read big-endian: 0001 gives 1 and ABCD gives 0xABCD.
            Assert.Equal(ModbusResult.Ok, proxy.TransReadRegs(ModbusFuncCode.ReadReg, Bytes("03 04 0001 ABCD"), ref index, 2, ref regs, 0));
            Assert.Equal(new ushort[] { 1, 0xABCD }, regs);
            byte[] file = new byte[4];
            int len;
            index = 0;
            // 0x94 is the exception reply to function 0x14, and it maps to Read_File_Record_Err
            // rather than to the raw code.
            Assert.Equal(ModbusResult.Read_File_Record_Err, proxy.TransReadFileRecord(Bytes("94 02"), ref index, 260, ref file, 0, out len, false, 0));
            index = 0;
            // The reply echoes the value 3, but 4 was written, so the echo check fails.
            Assert.Equal(ModbusResult.Err, proxy.TransWriteSingle(ModbusFuncCode.WriteSingleReg, Bytes("06 0001 0003"), ref index, 1, 4));
        }

        [Fact]
        public void ReplyFromAnotherStationIsRefused()
        {
            var device = new Replay(Bytes("0000 0000 0005 02 03 02 0007"));
            ushort word = 0;
            // Replay's reply carries unit id 02 while the request goes to station 1, so the read
            // fails with Station_Err.
            Assert.Equal(ModbusResult.Station_Err, new ModbusTCP(device, new WaitEvent()).ReadReg(1, ModbusFuncCode.ReadReg, 0, ref word));
            // The sent frame shows the first transaction id as 0001 and a request for one register
            // at address 0.
            Assert.Equal(Bytes("0001 0000 0006 01 03 0000 0001"), device.Sent);
        }

        [Fact]
        public void GroupReadRequestAndReply()
        {
            byte[] buf = new byte[260];
            int index = 0, recvLen;
            // Each item is a type byte and a 2-byte address: 01 for a coil, 03 for a register and
            // 64 for a double register here, four items in all. The expected reply length is 2 for
            // function and byte count, 1 + 1 for the two coils, 2 for the register and 4 for the
            // double register.
            Assert.Equal(ModbusResult.Ok, proxy.FillReadGroup(buf, ref index, 260, 260, new[] { 1, 2 }, new[] { 5 }, new[] { 7 }, 0, 0, 0, out recvLen));
            Assert.Equal(Bytes("41 04 01 0001 01 0002 03 0005 64 0007"), buf.Take(index));
            Assert.Equal(2 + 1 + 1 + 2 + 4, recvLen);
            byte[] coils = new byte[2];
            ushort[] regs = new ushort[1];
            uint[] dregs = new uint[1];
            int c = 0, r = 0, d = 0;
            index = 0;
            // Each coil takes a whole byte in the reply. The counters c, r and d advance by the
            // elements parsed, giving 2, 1 and 1.
            Assert.Equal(ModbusResult.Ok, proxy.TransReadGroup(Bytes("41 08 01 00 1234 00010002"), ref index, 260, ref coils, ref regs, ref dregs, ref c, ref r, ref d));
            Assert.Equal(new byte[] { 1, 0 }, coils);
            Assert.Equal(0x1234, regs[0]);
            Assert.Equal(0x00010002u, dregs[0]);
            Assert.Equal((2, 1, 1), (c, r, d));
            // Only what fits in the reply is asked; the next request starts where this one ends.
            index = 0;
            // A reply limit of 2 + 3 leaves room for three coil bytes. Starting at index 1, the
            // request asks for coils 2, 3 and 4, and its count is 03.
            proxy.FillReadGroup(buf, ref index, 260, 2 + 3, new[] { 1, 2, 3, 4 }, new int[0], new int[0], 1, 0, 0, out recvLen);
            Assert.Equal(Bytes("41 03 01 0002 01 0003 01 0004"), buf.Take(index));
        }

        [Fact]
        public void FileRecordRequestsAndReplies()
        {
            byte[] buf = new byte[260];
            int index = 0, recvLen, len;
            Assert.Equal(ModbusResult.Ok, proxy.FillReadFileRecord(buf, ref index, 260, 4, 1, 4, out recvLen));
            // The length is given in bytes (4) and goes out in words (0002). 06 is the reference
            // type Modbus fixes for file records.
            Assert.Equal(Bytes("14 07 06 0004 0001 0002"), buf.Take(index));
            byte[] file = new byte[6];
            index = 0;
            // The four data bytes land at offset 2 of the buffer, after the first two bytes, which
            // stay zero.
            Assert.Equal(ModbusResult.Ok, proxy.TransReadFileRecord(Bytes("14 06 05 06 0DFE 0020"), ref index, 260, ref file, 2, out len, false, 0));
            Assert.Equal(Bytes("0000 0DFE 0020"), file);

            index = 0;
            Assert.Equal(ModbusResult.Ok, proxy.FillWriteFileRecord(buf, ref index, 260, 4, 7, Bytes("06AF 04BE 100D"), 0, out recvLen, false, 0));
            // Six bytes make a record length of 0003 words, and the byte count 0D = 13 is the
            // 7-byte sub-request head plus the 6 data bytes.
            Assert.Equal(Bytes("15 0D 06 0004 0007 0003 06AF 04BE 100D"), buf.Take(index));
            int back = 0;
            // A Modbus write-file reply echoes the request, so the request buffer itself is parsed
            // as the reply. Record 7 matches and gives len 6, while record 8 gives Err.
            Assert.Equal(ModbusResult.Ok, proxy.TransWriteFileRecord(buf, ref back, 260, 4, 7, out len));
            Assert.Equal(6, len);
            back = 0;
            Assert.Equal(ModbusResult.Err, proxy.TransWriteFileRecord(buf, ref back, 260, 4, 8, out len));

            // Encrypted, the record goes out encoded and comes back decoded with the same key.
            byte[] data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            index = 0;
            proxy.FillWriteFileRecord(buf, ref index, 260, 4, 0, data, 0, out recvLen, true, 77);
            // Only Export_Encry_Len bytes of the 300 go into the request after its 9-byte head.
            Assert.Equal(9 + ModbusProxy.Export_Encry_Len, index);
            Assert.NotEqual(data.Take(244), buf.Skip(9).Take(244));
            // A read reply is built from the encoded bytes. 246 is the 244 data bytes plus the
            // sub-response length byte and the reference type byte, and 245 is 244 plus the
            // reference type byte.
            byte[] reply = Bytes("14").Concat(new byte[] { 246, 245, 6 }).Concat(buf.Skip(9).Take(244)).ToArray();
            byte[] read = new byte[244];
            index = 0;
            Assert.Equal(ModbusResult.Ok, proxy.TransReadFileRecord(reply, ref index, 260, ref read, 0, out len, true, 77));
            Assert.Equal(data.Take(244), read);
        }

        [Fact]
        public void EncryptionIsKeyedAndReversible()
        {
            byte[] data = Enumerable.Range(0, 64).Select(i => (byte)(i * 3)).ToArray();
            byte[] buf = (byte[])data.Clone();
            // Encrypt and Decrypt work in place on the array. A key off by one does not restore
            // the data, while the same key does.
            ModbusProxy.Encrypt(buf, 1234);
            Assert.NotEqual(data, buf);
            byte[] wrong = (byte[])buf.Clone();
            ModbusProxy.Decrypt(wrong, 1235);
            Assert.NotEqual(data, wrong);
            ModbusProxy.Decrypt(buf, 1234);
            Assert.Equal(data, buf);
        }

        [Fact]
        public void HelperConversions()
        {
            byte[] buf = new byte[4];
            // toBuffer writes big-endian, 12 first. MakeUint reads the value back the same way.
            Helper.toBuffer(buf, 0, 0x12345678u);
            Assert.Equal(Bytes("12345678"), buf);
            Assert.Equal(0x12345678u, Helper.MakeUint(buf, 0));
            Assert.Equal(0x1234, Helper.MakeWord(0x12, 0x34));
            Assert.Equal(0x5678, Helper.LoWord(0x12345678));
            Assert.Equal(0x1234, Helper.HiWord(0x12345678u));
            Assert.Equal(-2, Helper.MakeShort(Bytes("FFFE"), 0));
            // Dec2Oct(8) gives 10, the octal digits of 8 read as a decimal number, and Oct2Dec
            // reverses it. Hex2Dec(10) reads the digits 10 as hex and gives 16.
            Assert.Equal(10, Helper.Dec2Oct(8));
            Assert.Equal(8, Helper.Oct2Dec(10));
            Assert.Equal(777, Helper.Dec2Oct(Helper.Oct2Dec(777)));
            Assert.Equal(16, Helper.Hex2Dec(10));
            Assert.Equal(99, Helper.Dec2Hex(Helper.Hex2Dec(99)));
            // Int2Float reinterprets the bits: 0x3FC00000 is 1.5 in IEEE 754 single precision.
            Assert.Equal(1.5f, Helper.Int2Float(0x3FC00000));
        }

        [Fact]
        public void WaitEventCancelRequestDoesNotSignal()
        {
            var wait = new WaitEvent();
            // TryCancelled marks the event cancelled without signalling ManualReset. Cancelled
            // marks and signals, and Reinit clears both.
            wait.TryCancelled();
            Assert.True(wait.IsCancelled());
            Assert.False(wait.ManualReset.WaitOne(0));
            wait.UnTryCancelled();
            Assert.False(wait.IsCancelled());
            wait.Cancelled();
            Assert.True(wait.IsCancelled() && wait.ManualReset.WaitOne(0));
            wait.Reinit();
            Assert.False(wait.IsCancelled() || wait.ManualReset.WaitOne(0));
        }

        /// <summary>
        /// A device that answers every request with one fixed MBAP reply, its transaction id set to
        /// the request's.
        /// </summary>
        private sealed class Replay : IDevice
        {
            private readonly byte[] reply;
            public byte[] Sent;

            public Replay(byte[] reply) { this.reply = reply; }
            public int ReceiveTimeOut { get; set; }
            public bool IsOpen => true;
            public void Closed() { }
            public void clear() { }

            public int Send(byte[] buffer, int offset, int length)
            {
                Sent = buffer.Skip(offset).Take(length).ToArray();
                // Copying the request's transaction id makes the reply match the request in
                // everything but its unit id.
                reply[0] = Sent[0];
                reply[1] = Sent[1];
                return length;
            }

            public int Receive(byte[] buffer, int offset, int length)
            {
                // The length asked for is ignored and the whole reply is returned in one call, so
                // the caller's buffer must have room for it.
                reply.CopyTo(buffer, offset);
                return reply.Length;
            }
        }
    }
}
