// Starts the motion controller stand-in as a program: the links asked for on the command line,
// printing where each one listens, until it is stopped (Ctrl+C).
using System;
using System.Threading;

namespace DeviceSim
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var device = new Device();
            for (int i = 0; i < args.Length; i++)
            {
                string option = args[i], value = option == "--rtu" || i + 1 == args.Length ? null : args[++i];
                switch (option)
                {
                    case "--station": device.Station = int.Parse(value); break;
                    case "--key": device.Key = int.Parse(value); break;
                    case "--user": device.User = value; break;
                    case "--password": device.Password = value; break;
                    case "--tcp": Console.WriteLine("TCP 127.0.0.1:" + device.ServeTcp(int.Parse(value))); break;
                    case "--udp": Console.WriteLine("UDP 127.0.0.1:" + device.ServeUdp(int.Parse(value), false)); break;
                    case "--mac-udp": Console.WriteLine("UDP with MACs 127.0.0.1:" + device.ServeUdp(int.Parse(value), true)); break;
                    case "--rtu": Console.WriteLine("RTU " + device.ServeRtu()); break;
                    default: Console.Error.WriteLine("usage: DeviceSim [--station N] [--key N] [--user U] [--password P] [--tcp PORT] [--udp PORT] [--mac-udp PORT] [--rtu]"); return;
                }
            }
            Console.WriteLine("station " + device.Station + ", MAC " + BitConverter.ToString(device.Mac).Replace("-", ""));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
