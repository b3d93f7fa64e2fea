// The links of the motion controller stand-in: Modbus TCP and UDP (plain or with MACs ahead of
// each datagram) on 127.0.0.1, and Modbus RTU on a pseudo-terminal it creates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace DeviceSim
{
    public partial class Device
    {
        private readonly List<IDisposable> links = new List<IDisposable>();
        private readonly List<int> fds = new List<int>();
        private volatile bool stopped;

        private static void Start(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

        // An MBAP frame in, an MBAP frame out with the same transaction id, or null.
        private byte[] TcpFrame(byte[] frame, int len)
        {
            if (len < 8) return null;
            byte[] reply = Process(frame[6], frame.Skip(7).Take(len - 7).ToArray());
            if (reply == null) return null;
            return frame.Take(4).Concat(new[] { (byte)((reply.Length + 1) >> 8), (byte)(reply.Length + 1), frame[6] }).Concat(reply).ToArray();
        }

        /// <summary>Serves Modbus TCP on 127.0.0.1:port (0: a free port) and returns the port.</summary>
        public int ServeTcp(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            links.Add(new Disposer(listener.Stop));
            Start(() =>
            {
                while (!stopped)
                {
                    Socket client;
                    try { client = listener.AcceptSocket(); }
                    catch (SocketException) { return; }
                    lock (links) links.Add(client);
                    Start(() => ServeClient(client));
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void ServeClient(Socket client)
        {
            byte[] buf = new byte[300];
            try
            {
                while (!stopped)
                {
                    if (!ReadFull(client, buf, 0, 7)) return;
                    int len = 6 + (buf[4] << 8 | buf[5]);
                    if (len > buf.Length || !ReadFull(client, buf, 7, len - 7)) return;
                    byte[] reply = TcpFrame(buf, len);
                    if (reply != null) client.Send(reply);
                }
            }
            catch (Exception) { }
            finally { client.Close(); }
        }

        private static bool ReadFull(Socket s, byte[] buf, int offset, int count)
        {
            for (int n; count > 0; offset += n, count -= n)
            {
                n = s.Receive(buf, offset, count, SocketFlags.None);
                if (n <= 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Serves Modbus TCP frames over UDP on 127.0.0.1:port and returns the port. With macs, a
        /// datagram carries the destination and source MAC ahead of the frame; one not for this
        /// device's MAC is ignored, and the reply goes back with the MACs swapped.
        /// </summary>
        public int ServeUdp(int port, bool macs)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            links.Add(udp);
            int head = macs ? 12 : 0;
            Start(() =>
            {
                try
                {
                    while (!stopped)
                    {
                        IPEndPoint from = null;
                        byte[] datagram = udp.Receive(ref from);
                        if (datagram.Length < head || macs && !datagram.Take(6).SequenceEqual(Mac)) continue;
                        byte[] reply = TcpFrame(datagram.Skip(head).ToArray(), datagram.Length - head);
                        if (reply == null) continue;
                        if (macs) reply = datagram.Skip(6).Take(6).Concat(Mac).Concat(reply).ToArray();
                        udp.Send(reply, reply.Length, from);
                    }
                }
                catch (Exception) { }
            });
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// Serves Modbus RTU on a new pseudo-terminal and returns the path of its serial side. A
        /// frame ends with 20 ms of silence; one with a bad CRC is ignored.
        /// </summary>
        public string ServeRtu()
        {
            int master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) throw new InvalidOperationException("no pseudo-terminal");
            string path = Marshal.PtrToStringAnsi(ptsname(master));
            byte[] termios = new byte[256];
            tcgetattr(master, termios);
            cfmakeraw(termios);
            tcsetattr(master, 0, termios);
            // Holding the serial side open keeps the terminal up between the clients' opens.
            int hold = open(path, O_RDWR | O_NOCTTY);
            lock (fds) fds.AddRange(new[] { master, hold });
            Start(() => ServeRtuLoop(master));
            return path;
        }

        private void ServeRtuLoop(int master)
        {
            byte[] frame = new byte[512];
            while (!stopped)
            {
                int len = 0;
                for (int wait = 200; len < frame.Length && Poll(master, wait); wait = 20)
                {
                    int n = (int)read(master, frame, len, frame.Length - len);
                    if (n <= 0) break;
                    len += n;
                }
                if (len < 4 || Crc(frame, len - 2) != (frame[len - 2] | frame[len - 1] << 8)) continue;
                byte[] reply = Process(frame[0], frame.Skip(1).Take(len - 3).ToArray());
                if (reply == null) continue;
                byte[] output = new[] { frame[0] }.Concat(reply).Concat(new byte[2]).ToArray();
                int crc = Crc(output, output.Length - 2);
                output[output.Length - 2] = (byte)crc;
                output[output.Length - 1] = (byte)(crc >> 8);
                write(master, output, output.Length);
            }
        }

        public static int Crc(byte[] buf, int len)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= buf[i];
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        private bool Poll(int fd, int milliseconds)
        {
            var p = new PollFd { fd = fd, events = 1 };
            return !stopped && poll(ref p, 1, milliseconds) > 0 && (p.revents & 1) != 0;
        }

        /// <summary>Stops every link: the device no longer answers.</summary>
        public void Dispose()
        {
            stopped = true;
            lock (links) links.ForEach(link => link.Dispose());
            lock (fds) fds.ForEach(fd => close(fd));
            links.Clear();
            fds.Clear();
        }

        private sealed class Disposer : IDisposable
        {
            private readonly Action action;
            public Disposer(Action action) { this.action = action; }
            public void Dispose() => action();
        }

        private const int O_RDWR = 2, O_NOCTTY = 0x100;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] private static extern int poll(ref PollFd fds, int count, int timeout);
        [DllImport("libc")] private static extern nint write(int fd, byte[] buf, nint count);

        private static unsafe nint read(int fd, byte[] buf, int offset, int count)
        {
            fixed (byte* p = buf) return read(fd, p + offset, count);
        }

        [DllImport("libc")] private static extern unsafe nint read(int fd, byte* buf, nint count);
    }
}
