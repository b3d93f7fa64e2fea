/*
 * Integration tests of MotionDevice's monitor against a DeviceSim.Device on loopback. xUnit builds
 * a new instance for each test, so each test gets its own pair: the constructor connects them
 * through MotionDeviceTests.Connect, and Dispose closes the port before disposing the sim. Each
 * test adds ReadParams or writes, calls Run, then waits on the cache, the sim's registers or a
 * status report, and usually ends with Stop. WaitFor polls every 50 ms and fails the test after
 * ten seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Modbus;
using MotionController;
using Xunit;

namespace Tests
{
    public class MonitorTests : IDisposable
    {
        private readonly DeviceSim.Device sim = new DeviceSim.Device();
        private readonly MotionDevice device = MotionDeviceTests.NewDevice();
        private readonly List<MotionDevice.Status> reports = new List<MotionDevice.Status>();

        public MonitorTests()
        {
            MotionDeviceTests.Connect(device, sim);
            // Reports may come from a thread other than the test's, so the list is locked both
            // here and in Reported.
            device.ReportMsg = status => { lock (reports) reports.Add(status); };
        }

        public void Dispose()
        {
            device.CloseLinkPort();
            sim.Dispose();
        }

        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(50);
            }
        }

        private bool Reported(MotionDevice.Status status)
        {
            lock (reports) return reports.Contains(status);
        }

        [Fact]
        public void RunReadsIntoTheCacheAndSendsQueuedWrites()
        {
            // The sim is indexed by Modbus offset. Offset 0x2005 shows up in the cache as R5,
            // which is why GetValues below asks for address 5.
            sim.Regs[0x2005] = 42;
            sim.Regs[0x2006] = 43;
            device.AddReadParam(ReadParam.Create(ModbusFuncCode.ReadReg, RegType.R, 0x2005, 2));
            Assert.True(device.Run());
            WaitFor(() => Reported(MotionDevice.Status.Run));
            ushort[] values = null;
            Assert.True(device.Regs[RegType.R].GetValues(5, 2, ref values));
            Assert.Equal(new ushort[] { 42, 43 }, values);

            // The two words of 0x12345678 go out low word first, so D60 gets 0x5678 and D61 gets
            // 0x1234. The second call sets coil M7.
            device.AsyncWriteReg(RegType.D, 60, 2, 0x12345678);
            device.AsyncWriteBit(RegType.M, 7, 0, true);
            WaitFor(() => sim.Regs[60] == 0x5678 && sim.Regs[61] == 0x1234 && sim.Coils[7] == 1);
            Assert.True(device.IsMonitor && device.MonitorIsOK);
            Assert.True(device.Stop());
            Assert.False(device.IsMonitor || device.MonitorIsOK);
            // The only report in the whole test is Run: neither the queued writes nor Stop added
            // another.
            Assert.Equal(new[] { MotionDevice.Status.Run }, reports);
        }

        /// <summary>
        /// Gives 0 when the cache holds nothing, so callers that wait for a nonzero value cannot
        /// mistake an empty cache for data.
        /// </summary>
        private ushort Cached(RegType type, int address)
        {
            ushort[] values = null;
            return device.Regs[type].GetValues(address, 1, ref values) ? values[0] : (ushort)0;
        }

        [Fact]
        public void OneCycleReadsEveryReadParam()
        {
            sim.Regs[101] = 11;
            sim.Coils[210] = 1;
            sim.Regs[0x2006] = 6;
            device.AddReadParam(ReadParam.Create(ModbusFuncCode.ReadReg, RegType.D, 100, 2));
            // Eleven coils from M200 reach M210, the last bit of the read. The R read at 0x2005
            // covers R6.
            device.AddReadParam(ReadParam.Create(ModbusFuncCode.ReadCoil, RegType.M, 200, 11));
            device.AddReadParam(ReadParam.Create(ModbusFuncCode.ReadReg, RegType.R, 0x2005, 2));
            Assert.True(device.Run());
            WaitFor(() => Reported(MotionDevice.Status.Run));
            // Stop lets the first cycle end and starts no other.
            Assert.True(device.Stop());
            BitArray bits = null;
            Assert.True(device.Regs[RegType.M].GetValues(210, 1, ref bits) && bits[0]);
            Assert.Equal((11, 6), (Cached(RegType.D, 101), Cached(RegType.R, 6)));
        }

        [Fact]
        public void ReadsGoOnAfterRemoveReadParam()
        {
            sim.Regs[160] = 7;
            sim.Regs[161] = 8;
            var first = ReadParam.Create(ModbusFuncCode.ReadReg, RegType.D, 160, 1);
            device.AddReadParam(first);
            // 250 bytes: the first cycle ends after this one, so the next starts at the last ReadParam.
            device.AddReadParam(ReadParam.Create(ModbusFuncCode.ReadReg, RegType.D, 170, 125));
            device.AddReadParam(ReadParam.Create(ModbusFuncCode.ReadReg, RegType.D, 161, 1));
            Assert.True(device.Run());
            WaitFor(() => Cached(RegType.D, 160) == 7);
            // The ReadParam is removed while the monitor runs, and D161, listed after the others,
            // must still be read.
            device.RemoveReadParam(first);
            WaitFor(() => Cached(RegType.D, 161) == 8);
            Assert.True(device.Stop());
        }

        [Fact]
        public void StoppedDeviceGoesOffLineAndClearsTheQueues()
        {
            device.AddReadParam(ReadParam.Create(ModbusFuncCode.ReadCoil, RegType.M, 0, 8));
            Assert.True(device.Run());
            WaitFor(() => Reported(MotionDevice.Status.Run));
            // With the sim disposed nothing answers, so the monitor reports OffLine and
            // GetCurStatus returns it.
            sim.Dispose();
            WaitFor(() => Reported(MotionDevice.Status.OffLine));
            Assert.Equal(MotionDevice.Status.OffLine, device.GetCurStatus());
            Assert.True(device.Stop());
            // With the monitor stopped, PowerOnStop is true only when nothing is pending.
            Assert.True(device.PowerOnStop());
        }

        [Fact]
        public void AWriteThatThrowsLeavesTheQueueOpen()
        {
            // 16 coils from a 1-byte buffer: the frame cannot be built and the write throws.
            device.AddWriteParam(WriteParam.CreateCoil(ModbusFuncCode.WriteMulCoils, RegType.M, 0, 16, new byte[1]));
            Assert.True(device.Run());
            // The throwing write ends the monitor, which is what makes IsMonitor false.
            WaitFor(() => !device.IsMonitor);
            // A thread of its own: a pool thread could be the one that still holds the lock.
            var add = new Thread(() => device.AsyncWriteBit(RegType.M, 7, 0, true)) { IsBackground = true };
            add.Start();
            // Join fails if AsyncWriteBit is still blocked after two seconds.
            Assert.True(add.Join(2000));
        }

        [Fact]
        public void PowerOnStopWithNothingPendingNeedsNoTraffic()
        {
            // This device is never connected, so both results come without any port.
            var idle = MotionDeviceTests.NewDevice();
            Assert.True(idle.PowerOnStop());
            idle.AddWriteParam(WriteParam.CreateFormatWriteRegs(RegType.D, 0, 1, 5));
            Assert.False(idle.PowerOnStop());
        }
    }
}
