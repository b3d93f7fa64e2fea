/*
 * Exercises ModbusTCP over a NetPort against the in-process simulator from TcpLink, with a new
 * link for each test. The tests cover identification, coil and register round trips and transfers
 * longer than one Modbus frame. They also cover grouped reads, exception replies, encrypted file
 * transfer with progress and cancellation, and UDP links with and without MAC headers. The
 * remaining tests check the remote login and connect timeouts. Most tests call the link's
 * ModbusTCP and then inspect the simulator's stores directly, so each pass covers both request
 * framing and reply parsing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Modbus;
using Xunit;

namespace Tests
{
    public class TcpTests : IDisposable
    {
        private readonly TcpLink link = new TcpLink();

        public void Dispose() => link.Dispose();

        [Fact]
        public void IdentificationOperations()
        {
            var modbus = link.Modbus;
            Assert.Equal(ModbusResult.Ok, modbus.ReadID(1));
            Assert.Equal(ModbusResult.Ok, modbus.ServoReadID(1));
            byte[] mac = null, id = new byte[4];
            Assert.Equal(ModbusResult.Ok, modbus.ReadMac(1, ref mac));
            Assert.Equal(link.Device.Mac, mac);
            // The buffer holds 4 bytes, and it receives exactly the first four unique-id bytes.
            Assert.Equal(ModbusResult.Ok, modbus.ReadUniqueID(1, ref id));
            Assert.Equal(link.Device.UniqueId.Take(4), id);
            Assert.Equal(ModbusResult.Ok, modbus.WriteOem(1, "ACME", 4));
            Assert.Equal("ACME", link.Device.Oem);
            // The two cipher bytes reach the simulator unchanged.
            Assert.Equal(ModbusResult.Ok, modbus.WriteCipher(1, new byte[] { 9, 8 }));
            Assert.Equal(new byte[] { 9, 8 }, link.Device.Cipher);
        }

        [Fact]
        public void CoilsAndRegistersRoundTrip()
        {
            var modbus = link.Modbus;
            Assert.Equal(ModbusResult.Ok, modbus.WriteCoil(1, 3, 1));
            byte coil = 0;
            Assert.Equal(ModbusResult.Ok, modbus.ReadCoil(1, 3, ref coil));
            Assert.Equal(1, coil);
            // Ten coils from 16 means 0xA5 covers coils 16 to 23. Only the low two bits of 0x02
            // count, so coil 25 is set and coil 24 is clear.
            Assert.Equal(ModbusResult.Ok, modbus.WriteCoils(1, 16, 10, new byte[] { 0xA5, 0x02 }));
            byte[] coils = new byte[2];
            Assert.Equal(ModbusResult.Ok, modbus.ReadCoils(1, 16, 10, ref coils));
            Assert.Equal(new byte[] { 0xA5, 0x02 }, coils);

            Assert.Equal(ModbusResult.Ok, modbus.WriteReg(1, 100, 0xBEEF));
            Assert.Equal(ModbusResult.Ok, modbus.WriteRegs(1, 101, 2, new ushort[] { 1, 2 }));
            ushort word = 0;
            // An input-register read returns the value written as a holding register, so the
            // simulator answers both function codes from one array.
            Assert.Equal(ModbusResult.Ok, modbus.ReadReg(1, ModbusFuncCode.ReadInputReg, 100, ref word));
            Assert.Equal(0xBEEF, word);
            ushort[] regs = new ushort[3];
            Assert.Equal(ModbusResult.Ok, modbus.ReadRegs(1, ModbusFuncCode.ReadReg, 100, ref regs));
            // Registers 100 to 102 hold the single write and the two-register write, read back in
            // one call.
            Assert.Equal(new ushort[] { 0xBEEF, 1, 2 }, regs);
        }

        [Fact]
        public void ReadsAndWritesLongerThanOneFrame()
        {
            var modbus = link.Modbus;
            ushort[] values = Enumerable.Range(0, 300).Select(i => (ushort)(i * 7)).ToArray();
            // 300 registers exceed the 123 that one write or the 125 that one read may carry, so
            // both directions must be split.
            Assert.Equal(ModbusResult.Ok, modbus.WriteRegs(1, 1000, values.Length, values));
            ushort[] regs = new ushort[300];
            Assert.Equal(ModbusResult.Ok, modbus.ReadRegs(1, ModbusFuncCode.ReadReg, 1000, ref regs));
            Assert.Equal(values, regs);

            byte[] bits = Enumerable.Range(0, 600).Select(i => (byte)(i * 37)).ToArray();
            // 4800 coils pack into 600 bytes at one bit per coil. This is also more than one coil
            // request can carry, which is 1968 on a write and 2000 on a read.
            Assert.Equal(ModbusResult.Ok, modbus.WriteCoils(1, 0, 4800, bits));
            byte[] coils = new byte[600];
            Assert.Equal(ModbusResult.Ok, modbus.ReadCoils(1, 0, 4800, ref coils));
            Assert.Equal(bits, coils);
        }

        [Fact]
        public void GroupReadSpansRequests()
        {
            link.Device.Coils[7] = 1;
            link.Device.Regs[20] = 0x1234;
            link.Device.Regs[30] = 0x5678;
            link.Device.Regs[31] = 0x0001;
            // All 200 entries name coil 7, and every position gets its own answer, duplicates
            // included.
            int[] coilAdd = Enumerable.Repeat(7, 200).ToArray();
            byte[] coils = null;
            ushort[] regs = null;
            uint[] dregs = null;
            // Word reads also keep duplicates. Each dword address reads two registers, low word
            // first: 0x5678 at 30 and 0x0001 at 31 give 0x00015678.
            Assert.Equal(ModbusResult.Ok, link.Modbus.ReadGroup(1, coilAdd, new[] { 20, 20 }, new[] { 30 }, ref coils, ref regs, ref dregs));
            Assert.All(coils, c => Assert.Equal(1, c));
            Assert.Equal(new ushort[] { 0x1234, 0x1234 }, regs);
            Assert.Equal(new uint[] { 0x00015678 }, dregs);
        }

        [Fact]
        public void BadAddressGivesTheExceptionResult()
        {
            ushort[] regs = new ushort[2];
            // Two registers from RegCount - 1 run past the simulator's end. The exception reply's
            // function code, 0x03 with the high bit set, comes back as the result 0x83.
            Assert.Equal((ModbusResult)0x83, link.Modbus.ReadRegs(1, ModbusFuncCode.ReadReg, DeviceSim.Device.RegCount - 1, ref regs));
            byte[] file = new byte[4];
            // Nothing was written to file type 9 in this test, and the failed read comes back as
            // Read_File_Record_Err.
            Assert.Equal(ModbusResult.Read_File_Record_Err, link.Modbus.ReadFile(1, 9, ref file, null, false, 0));
        }

        [Fact]
        public void FileRoundTripWithEncryptionAndProgress()
        {
            link.Device.Key = 0x3C;
            byte[] data = Enumerable.Range(0, 600).Select(i => (byte)i).ToArray();
            var progress = new List<int>();
            // The callback gets the running byte count after each request. 600 bytes go out as
            // 244, 244 and 112, reported as 244, 488 and 600.
            Assert.Equal(ModbusResult.Ok, link.Modbus.WriteFile(1, 6, data, (done, total) => progress.Add(done), true, 0x3C));
            Assert.Equal(new[] { 244, 488, 600 }, progress);
            // The simulator holds the plain bytes under file type 6.
            Assert.Equal(data, link.Device.Files[6]);
            byte[] back = new byte[600];
            Assert.Equal(ModbusResult.Ok, link.Modbus.ReadFile(1, 6, ref back, null, true, 0x3C));
            Assert.Equal(data, back);
            // Reading with 0x3D, one away from the simulator's key, completes as a transfer but
            // returns different bytes.
            Assert.Equal(ModbusResult.Ok, link.Modbus.ReadFile(1, 6, ref back, null, true, 0x3D));
            Assert.NotEqual(data, back);
        }

        [Fact]
        public void CancelledTransferStops()
        {
            byte[] data = new byte[1000];
            int reports = 0;
            // Cancelling inside the first progress report stops the transfer before a second
            // request. The callback therefore runs once and the result is Cancelled.
            var result = link.Modbus.WriteFile(1, 2, data, (done, total) => { reports++; link.Modbus.Wait.Cancelled(); }, false, 0);
            Assert.Equal(ModbusResult.Cancelled, result);
            Assert.Equal(1, reports);
            // The wait's manual-reset event stays signalled after the cancel; WaitOne(0) checks
            // this without blocking.
            Assert.True(link.Modbus.Wait.ManualReset.WaitOne(0));
        }

        [Fact]
        public void MacModeIgnoresDatagramForAnotherMac()
        {
            // With true the simulator serves UDP with MAC headers, and the port is opened with
            // both its own MAC and the device's.
            int udpPort = link.Device.ServeUdp(0, true);
            byte[] localMac = { 2, 0, 0, 0, 0, 9 };
            var port = new NetPort();
            Assert.True(port.Open(IPAddress.Loopback, localMac, IPAddress.Loopback, link.Device.Mac, udpPort));
            var modbus = new ModbusTCP(port, new WaitEvent());
            link.Device.Regs[5] = 77;
            ushort word = 0;
            Assert.Equal(ModbusResult.Ok, modbus.ReadReg(1, ModbusFuncCode.ReadReg, 5, ref word));
            Assert.Equal(77, word);
            using (var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var to = (IPEndPoint)port.Socket.LocalEndPoint;
                // A datagram is the destination MAC, then the source MAC, then the payload. This
                // one's destination ends in 8 instead of the port's 9, so Receive must drop it.
                byte[] foreign = new byte[] { 2, 0, 0, 0, 0, 8 }.Concat(link.Device.Mac).Concat(new byte[] { 1 }).ToArray();
                byte[] own = localMac.Concat(link.Device.Mac).Concat(new byte[] { 2 }).ToArray();
                sender.Send(foreign, foreign.Length, to);
                sender.Send(own, own.Length, to);
                byte[] frame = new byte[8];
                // Only the payload of the matching datagram, the single byte 2, reaches the
                // caller.
                Assert.Equal(1, port.Receive(frame, 0, frame.Length));
                Assert.Equal(2, frame[0]);
            }
            port.Dispose();
        }

        [Fact]
        public void PlainUdpLink()
        {
            var port = new NetPort();
            // With false the simulator serves plain UDP, without MAC headers.
            Assert.True(port.Open(IPAddress.Loopback, link.Device.ServeUdp(0, false), ProtocolType.Udp));
            Assert.Equal(ModbusResult.Ok, new ModbusTCP(port, new WaitEvent()).WriteReg(1, 8, 4242));
            Assert.Equal(4242, link.Device.Regs[8]);
            port.Dispose();
        }

        [Fact]
        public void RemoteLinkAcceptedAndRefused()
        {
            var remote = new RemoteModbusTCP(link.Port, new WaitEvent());
            // RemoteLink takes the MAC as twelve hex digits without separators.
            string mac = BitConverter.ToString(link.Device.Mac).Replace("-", "");
            // The simulator accepts user admin with password admin. A wrong password, or a MAC
            // string that is not valid hex, is refused.
            Assert.Equal(ModbusResult.Ok, remote.RemoteLink(mac, "admin", "admin"));
            Assert.NotEqual(ModbusResult.Ok, remote.RemoteLink(mac, "admin", "wrong"));
            Assert.NotEqual(ModbusResult.Ok, remote.RemoteLink("0011223344ZZ", "admin", "admin"));
        }

        [Fact]
        public void ConnectToClosedPortFailsWithinTimeout()
        {
            // Starting and stopping a listener yields a port on which nothing listens, so connects
            // to it are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closed = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var watch = Stopwatch.StartNew();
            Assert.False(new NetPort { ReceiveTimeOut = 500 }.Open(IPAddress.Loopback, closed, ProtocolType.Tcp));
            Assert.ThrowsAny<Exception>(() => TimeOutTcpSocket.Connect(new IPEndPoint(IPAddress.Loopback, closed), 500));
            Assert.Throws<SocketException>(() => new Socket(SocketType.Stream, ProtocolType.Tcp).Connect("127.0.0.1", closed, TimeSpan.FromMilliseconds(500)));
            // The three refused connects together must take less than 1500 ms, the sum of their
            // 500 ms timeouts.
            Assert.True(watch.ElapsedMilliseconds < 1500);
            // After those failures, a connect to the live simulator still succeeds.
            Assert.NotNull(TimeOutTcpSocket.Connect(new IPEndPoint(IPAddress.Loopback, link.TcpPort), 2000));

            // A listener whose queue is full drops new connects, so they time out; the connect
            // that follows one must not get its result.
            var full = new TcpListener(IPAddress.Loopback, 0);
            // The listener uses a backlog of 0 and never accepts, so the one client below is
            // enough to fill its queue.
            full.Start(0);
            var dropping = (IPEndPoint)full.LocalEndpoint;
            using (var queued = new TcpClient("127.0.0.1", dropping.Port))
            {
                while (!full.Pending()) Thread.Sleep(1);
                for (int i = 0; i < 5; i++)
                {
                    Assert.Throws<TimeoutException>(() => TimeOutTcpSocket.Connect(dropping, 100));
                    Assert.NotNull(TimeOutTcpSocket.Connect(new IPEndPoint(IPAddress.Loopback, link.TcpPort), 2000));
                }
            }
            full.Stop();
        }
    }
}
