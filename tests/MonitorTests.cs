using System;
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
            sim.Regs[0x2005] = 42;
            sim.Regs[0x2006] = 43;
            device.AddReadParam(ReadParam.Create(ModbusFuncCode.ReadReg, RegType.R, 0x2005, 2));
            Assert.True(device.Run());
            WaitFor(() => Reported(MotionDevice.Status.Run));
            ushort[] values = null;
            Assert.True(device.Regs[RegType.R].GetValues(5, 2, ref values));
            Assert.Equal(new ushort[] { 42, 43 }, values);

            device.AsyncWriteReg(RegType.D, 60, 2, 0x12345678);
            device.AsyncWriteBit(RegType.M, 7, 0, true);
            WaitFor(() => sim.Regs[60] == 0x5678 && sim.Regs[61] == 0x1234 && sim.Coils[7] == 1);
            Assert.True(device.IsMonitor && device.MonitorIsOK);
            Assert.True(device.Stop());
            Assert.False(device.IsMonitor || device.MonitorIsOK);
            Assert.Equal(new[] { MotionDevice.Status.Run }, reports);
        }

        [Fact]
        public void StoppedDeviceGoesOffLineAndClearsTheQueues()
        {
            device.AddReadParam(ReadParam.Create(ModbusFuncCode.ReadCoil, RegType.M, 0, 8));
            Assert.True(device.Run());
            WaitFor(() => Reported(MotionDevice.Status.Run));
            sim.Dispose();
            WaitFor(() => Reported(MotionDevice.Status.OffLine));
            Assert.Equal(MotionDevice.Status.OffLine, device.GetCurStatus());
            Assert.True(device.Stop());
            // With the monitor stopped, PowerOnStop is true only when nothing is pending.
            Assert.True(device.PowerOnStop());
        }

        [Fact]
        public void PowerOnStopWithNothingPendingNeedsNoTraffic()
        {
            var idle = MotionDeviceTests.NewDevice();
            Assert.True(idle.PowerOnStop());
            idle.AddWriteParam(WriteParam.CreateFormatWriteRegs(RegType.D, 0, 1, 5));
            Assert.False(idle.PowerOnStop());
        }
    }
}
