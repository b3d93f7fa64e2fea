using System;
using System.Net;
using System.Net.Sockets;
using Modbus;

// The tests wait on sockets, serial lines and the monitor's worker: run one class at a time, so
// that none of them waits on a thread pool that the others have filled.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The device stand-in in-process on a free loopback port, and a ModbusTCP over a NetPort to it.
    /// </summary>
    public sealed class TcpLink : IDisposable
    {
        public readonly DeviceSim.Device Device = new DeviceSim.Device();
        public readonly NetPort Port = new NetPort();
        public readonly ModbusTCP Modbus;
        public readonly int TcpPort;

        public TcpLink()
        {
            TcpPort = Device.ServeTcp(0);
            Port.Open(IPAddress.Loopback, TcpPort, ProtocolType.Tcp);
            Modbus = new ModbusTCP(Port, new WaitEvent());
        }

        public void Dispose()
        {
            Port.Dispose();
            Device.Dispose();
        }
    }
}
