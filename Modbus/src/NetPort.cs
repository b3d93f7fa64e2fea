/*
 * Gives the Modbus code a network device that runs over TCP, connected UDP, or a MAC mode that
 * carries frames in UDP datagrams with MAC addresses in front. NetParam holds the settings for
 * each mode. Open stores them, keeping the previous station number, and creates the socket, and
 * ReOpen replays the stored settings. Outside MAC mode, Send and Receive go straight to the
 * socket. In MAC mode, Send prefixes remote then local MAC, and Receive discards datagrams until
 * one starts with local then remote MAC. Failures in Open, Send and Receive become false or 0
 * rather than exceptions.
 */
using System.Net;
using System.Net.Sockets;
using System;
namespace Modbus
{
    public struct NetParam
    {
        /// <summary>
        /// NetMode.Mac switches Send, Receive and ReOpen to the MAC-prefixed datagram path; any
        /// other value uses the plain socket.
        /// </summary>
        public NetMode Mode;
        public ProtocolType Protocol;
        public IPAddress LocalIP;
        public byte[] LocalMac;
        public IPAddress RemoteIP;
        public int RemotePort;
        public byte[] RemoteMac;
        /// <summary>
        /// Neither Create method sets it; Keep carries it over when Open replaces the parameters.
        /// </summary>
        public int Station;

        /// <summary>
        /// Default settings: Modbus TCP to port 502 of this machine, station 1.
        /// </summary>
        public static NetParam CreateDefault()
        {
            return new NetParam { Protocol = ProtocolType.Tcp, LocalIP = IPAddress.Any, RemoteIP = IPAddress.Loopback, RemotePort = 502, Station = 1 };
        }

        public static NetParam Create(IPAddress localIP, byte[] localMac, IPAddress remoteIP, byte[] remoteMac, int remotePort)
        {
            // MAC mode always uses UDP, and Station stays 0 here.
            return new NetParam { Mode = NetMode.Mac, Protocol = ProtocolType.Udp, LocalIP = localIP, LocalMac = localMac, RemoteIP = remoteIP, RemoteMac = remoteMac, RemotePort = remotePort };
        }

        public static NetParam Create(IPAddress remoteIP, int remotePort, ProtocolType protocol)
        {
            return new NetParam { Protocol = protocol, LocalIP = IPAddress.Any, RemoteIP = remoteIP, RemotePort = remotePort };
        }
    }
    public class NetPort : IDevice, System.IDisposable
    {
        private Socket _socket;
        private NetParam m_NetParam;
        /// <summary>
        /// Kept apart from the socket, so it holds before Open and also bounds the TCP connect.
        /// </summary>
        private int m_ReceiveTimeOut = 1000;

        public NetPort()
        {
            m_NetParam = NetParam.CreateDefault();
        }

        public Socket Socket
        {
            get
            {
                return _socket;
            }
        }

        public NetParam NetParam
        {
            get
            {
                return m_NetParam;
            }
            set
            {
                m_NetParam = value;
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
                // A live socket gets the new timeout at once; otherwise Open applies it when it
                // creates the socket.
                if (_socket != null) _socket.ReceiveTimeout = value;
            }
        }

        public bool IsOpen
        {
            get
            {
                // A UDP socket counts as open as soon as it exists, while TCP also needs a live
                // connection.
                return _socket != null && (_socket.ProtocolType != ProtocolType.Tcp || _socket.Connected);
            }
        }

        public bool ReOpen()
        {
            if (m_NetParam.Mode == NetMode.Mac) return Open(m_NetParam.LocalIP, m_NetParam.LocalMac, m_NetParam.RemoteIP, m_NetParam.RemoteMac, m_NetParam.RemotePort);
            return Open(m_NetParam.RemoteIP, m_NetParam.RemotePort, m_NetParam.Protocol);
        }

        public bool Open(IPAddress ipAdd, int port, ProtocolType protocol)
        {
            // Any earlier socket is closed first, and a failed open leaves _socket null so IsOpen
            // reports false.
            Closed();
            m_NetParam = Keep(NetParam.Create(ipAdd, port, protocol));
            try
            {
                _socket = new Socket(ipAdd.AddressFamily, protocol == ProtocolType.Tcp ? SocketType.Stream : SocketType.Dgram, protocol);
                _socket.ReceiveTimeout = m_ReceiveTimeOut;
                if (protocol == ProtocolType.Tcp) _socket.Connect(new[] { ipAdd }, port, TimeSpan.FromMilliseconds(m_ReceiveTimeOut));
                else _socket.Connect(ipAdd, port);
                return true;
            }
            catch (Exception)
            {
                Closed();
                return false;
            }
        }

        public bool Open(IPAddress localIP, byte[] localMac, IPAddress remoteIP, byte[] remoteMac, int port)
        {
            Closed();
            m_NetParam = Keep(NetParam.Create(localIP, localMac, remoteIP, remoteMac, port));
            try
            {
                // Not connected: in MAC mode datagrams from any sender are read and sorted by MAC.
                _socket = new Socket(remoteIP.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                _socket.ReceiveTimeout = m_ReceiveTimeOut;
                // Port 0 lets the system pick the local port.
                _socket.Bind(new IPEndPoint(localIP, 0));
                return true;
            }
            catch (Exception)
            {
                Closed();
                return false;
            }
        }

        /// <summary>
        /// A new NetParam from Open keeps the station of the one it replaces.
        /// </summary>
        private NetParam Keep(NetParam param)
        {
            param.Station = m_NetParam.Station;
            return param;
        }

        public int Send(byte[] buffer, int offset, int length)
        {
            try
            {
                if (m_NetParam.Mode != NetMode.Mac) return _socket.Send(buffer, offset, length, SocketFlags.None);
                // MAC mode: remote (destination) and local (source) MAC ahead of the frame.
                int macLen = m_NetParam.RemoteMac.Length + m_NetParam.LocalMac.Length;
                byte[] datagram = new byte[macLen + length];
                m_NetParam.RemoteMac.CopyTo(datagram, 0);
                m_NetParam.LocalMac.CopyTo(datagram, m_NetParam.RemoteMac.Length);
                Array.Copy(buffer, offset, datagram, macLen, length);
                // The MAC prefix is subtracted so the caller sees the count of frame bytes sent.
                // Example: two 6-byte MACs and a 12-byte frame give a 24-byte datagram and a
                // return of 12.
                return _socket.SendTo(datagram, new IPEndPoint(m_NetParam.RemoteIP, m_NetParam.RemotePort)) - macLen;
            }
            catch (Exception)
            {
                // Any failure, including a send with no socket, returns 0 instead of throwing.
                return 0;
            }
        }

        private bool CompareMacAdd(byte[] source, byte[] localMac, byte[] remoteMac)
        {
            // The first localMac.Length bytes must be this side's MAC and the next ones the remote
            // MAC, the mirror of the order Send writes.
            for (int i = 0; i < localMac.Length; i++)
            {
                if (source[i] != localMac[i]) return false;
            }
            for (int i = 0; i < remoteMac.Length; i++)
            {
                if (source[localMac.Length + i] != remoteMac[i]) return false;
            }
            return true;
        }

        public int Receive(byte[] buffer, int offset, int length)
        {
            try
            {
                if (m_NetParam.Mode != NetMode.Mac) return _socket.Receive(buffer, offset, length, SocketFlags.None);
                int macLen = m_NetParam.RemoteMac.Length + m_NetParam.LocalMac.Length;
                // Room for the MAC prefix plus the requested length.
                byte[] datagram = new byte[macLen + length];
                while (true)
                {
                    // Datagrams shorter than the prefix or carrying other MACs are dropped, and
                    // the loop waits again. Only a receive timeout or another socket error ends
                    // the wait, returning 0.
                    int n = _socket.Receive(datagram);
                    if (n >= macLen && CompareMacAdd(datagram, m_NetParam.LocalMac, m_NetParam.RemoteMac))
                    {
                        Array.Copy(datagram, macLen, buffer, offset, n - macLen);
                        return n - macLen;
                    }
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Discards everything already queued on the socket; socket errors while draining are
        /// ignored.
        /// </summary>
        public void clear()
        {
            try
            {
                while (_socket != null && _socket.Available > 0) _socket.Receive(new byte[_socket.Available]);
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// Works with no socket open and always leaves _socket null.
        /// </summary>
        public void Closed()
        {
            _socket?.Close();
            _socket = null;
        }

        public void Dispose()
        {
            Closed();
        }
    }
}
