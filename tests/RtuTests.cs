/*
 * Drives ModbusRTU through the library's Serial port over a line whose far end is the simulator.
 * The constructor opens the path ServeRtu returns at 115200 baud and wraps it. Dispose closes the
 * port before the simulator. Two tests bypass the ModbusRTU-to-simulator exchange. One answers
 * through a private pseudo-terminal with a reply whose CRC is wrong. The other sends a raw frame
 * through MySerialPort and checks the bytes that come back.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Modbus;
using Xunit;

namespace Tests
{
    public class RtuTests : IDisposable
    {
        private readonly DeviceSim.Device device = new DeviceSim.Device();
        private readonly Serial serial = new Serial();
        private readonly ModbusRTU modbus;
        private readonly string path;

        public RtuTests()
        {
            path = device.ServeRtu();
            Assert.True(serial.Open(SerialParam.Create(path, 115200, Parity.None, 8, StopBits.One, 1000)));
            modbus = new ModbusRTU(serial, new WaitEvent());
        }

        public void Dispose()
        {
            serial.Dispose();
            device.Dispose();
        }

        [Fact]
        public void RegistersCoilsIdentificationAndFile()
        {
            // A stop while nothing waits is dropped before the next request.
            Assert.True(serial.StopWaiting());
            Assert.Equal(ModbusResult.Ok, modbus.ReadID(1));
            ushort[] values = Enumerable.Range(0, 200).Select(i => (ushort)(i + 1000)).ToArray();
            // 200 registers are more than one Modbus request can carry: 123 on a write and 125 on
            // a read. The round trip passes only if the write and the read are each split.
            Assert.Equal(ModbusResult.Ok, modbus.WriteRegs(1, 10, values.Length, values));
            ushort[] regs = new ushort[200];
            Assert.Equal(ModbusResult.Ok, modbus.ReadRegs(1, ModbusFuncCode.ReadReg, 10, ref regs));
            Assert.Equal(values, regs);
            Assert.Equal(ModbusResult.Ok, modbus.WriteCoil(1, 9, 1));
            byte[] coils = null;
            // Reading coils 8 to 10 after setting coil 9 puts it at bit 1, so the first byte is
            // 0x02.
            Assert.Equal(ModbusResult.Ok, modbus.ReadCoils(1, 8, 3, ref coils));
            Assert.Equal(0x02, coils[0]);

            byte[] file = Enumerable.Range(0, 500).Select(i => (byte)(i * 5)).ToArray();
            // The file goes out and comes back with the encryption flag on and key 0, across more
            // than one request for 500 bytes.
            Assert.Equal(ModbusResult.Ok, modbus.WriteFile(1, 3, file, null, true, 0));
            byte[] back = new byte[500];
            Assert.Equal(ModbusResult.Ok, modbus.ReadFile(1, 3, ref back, null, true, 0));
            Assert.Equal(file, back);
        }

        [Fact]
        public void NoAnswerFailsAfterReceiveTimeout()
        {
            modbus.ReceiveTimeOut = 300;
            ushort word = 0;
            var watch = Stopwatch.StartNew();
            // The simulator does not answer station 9, so the read fails only once the 300 ms
            // receive timeout elapses. The upper bound leaves room for scheduling delay.
            Assert.NotEqual(ModbusResult.Ok, modbus.ReadReg(9, ModbusFuncCode.ReadReg, 0, ref word));
            Assert.InRange(watch.ElapsedMilliseconds, 250, 1500);
        }

        [Fact]
        public void CorruptedCrcGivesCrcErr()
        {
            using (var pty = new Pty())
            {
                var line = new Serial();
                Assert.True(line.Open(pty.Path, 9600, Parity.None, 8, StopBits.One, 1000));
                var thread = new Thread(() =>
                {
                    // Consumes the 8-byte read request: station, function, two address bytes, two
                    // count bytes and two CRC bytes.
                    pty.Skip(8);
                    // This is the reply from MySerialPortSendsAndReceives with its last CRC byte
                    // changed from 0x86 to 0x87. The frame arrives complete but fails its check.
                    pty.Write(new byte[] { 1, 3, 2, 0, 7, 0xF9, 0x87 });
                });
                thread.Start();
                ushort word = 0;
                Assert.Equal(ModbusResult.CrcErr, new ModbusRTU(line, new WaitEvent()).ReadReg(1, ModbusFuncCode.ReadReg, 0, ref word));
                // Joining after the read ensures the reply thread has finished writing before the
                // line and the pseudo-terminal are closed.
                thread.Join();
                line.Dispose();
            }
        }

        [Fact]
        public void MySerialPortSendsAndReceives()
        {
            device.Regs[0] = 7;
            var port = new MySerialPort();
            Assert.True(port.Open(path, 9600, Parity.None, 8, StopBits.One, 1000));
            port.ClearBuffer();
            // Reads one holding register at address 0 from station 1; the last two bytes are the
            // frame's CRC.
            byte[] request = { 1, 3, 0, 0, 0, 1, 0x84, 0x0A };
            Assert.Equal(8, port.Send(request, 0, request.Length));
            byte[] reply = new byte[8];
            // The reply is 7 bytes, so Receive returns 7 and leaves the eighth buffer byte
            // untouched.
            Assert.Equal(7, port.Receive(reply, 0, reply.Length));
            // The reply is the station, the function, a byte count of 2, the value 0x0007 and then
            // the CRC.
            Assert.Equal(new byte[] { 1, 3, 2, 0, 7, 0xF9, 0x86 }, reply.Take(7));
            port.Close();
        }

        /// <summary>
        /// A pseudo-terminal of the test's own, whose master side plays the device byte for byte.
        /// </summary>
        private sealed class Pty : IDisposable
        {
            private readonly int master = posix_openpt(2 | 0x100);
            public readonly string Path;

            public Pty()
            {
                // grantpt and unlockpt have to run before the slave side can be opened. ptsname
                // then gives the slave's path, which Serial opens like any other port.
                grantpt(master);
                unlockpt(master);
                Path = Marshal.PtrToStringAnsi(ptsname(master));
            }

            public void Skip(int count)
            {
                byte[] buf = new byte[count];
                // read may return fewer bytes than requested, so the loop repeats until count
                // bytes have been consumed.
                for (int n = 0; n < count; )
                {
                    n += (int)read(master, buf, count - n);
                }
            }

            public void Write(byte[] data) => write(master, data, data.Length);

            public void Dispose() => close(master);

            [DllImport("libc")] private static extern int posix_openpt(int flags);
            [DllImport("libc")] private static extern int grantpt(int fd);
            [DllImport("libc")] private static extern int unlockpt(int fd);
            [DllImport("libc")] private static extern IntPtr ptsname(int fd);
            [DllImport("libc")] private static extern nint read(int fd, byte[] buf, nint count);
            [DllImport("libc")] private static extern nint write(int fd, byte[] buf, nint count);
            [DllImport("libc")] private static extern int close(int fd);
        }
    }
}
