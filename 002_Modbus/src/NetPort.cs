using System.Net;
using System.Net.Sockets;
using System;
namespace Modbus
{
    /// <summary>
    /// Connection settings for NetPort. It is a struct, so assigning it copies the values, although
    /// the two MAC arrays are still shared references.
    /// </summary>
    public struct NetParam
    {
        public NetMode Mode;
        public ProtocolType Protocol;
        public IPAddress LocalIP;
        public byte[] LocalMac;
        public IPAddress RemoteIP;
        public int RemotePort;
        public byte[] RemoteMac;
        public int Station;

        /// <summary>
        /// Default settings. Only the struct's default values are shown here.
        /// </summary>
        public static NetParam CreateDefault()
        {
            return default(NetParam);
        }

        /// <summary>
        /// Overload built from IP and MAC addresses for both ends.
        /// </summary>
        public static NetParam Create(IPAddress localIP, byte[] localMac, IPAddress remoteIP, byte[] remoteMac, int remotePort)
        {
            return default(NetParam);
        }

        /// <summary>
        /// Overload built from a remote endpoint and a socket protocol.
        /// </summary>
        public static NetParam Create(IPAddress remoteIP, int remotePort, ProtocolType protocol)
        {
            return default(NetParam);
        }
    }
    /// <summary>
    /// IDevice over a Socket. It implements IDisposable, so the socket is released through Dispose.
    /// </summary>
    public class NetPort : IDevice, System.IDisposable
    {
        private Socket _socket;
        private NetParam m_NetParam;

        public NetPort()
        {
        }

        public Socket Socket
        {
            get
            {
                return null;
            }
        }

        public NetParam NetParam
        {
            get
            {
                return default(NetParam);
            }
            set
            {
            }
        }

        public int ReceiveTimeOut
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        public bool IsOpen
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Opens again using the stored NetParam.
        /// </summary>
        public bool ReOpen()
        {
            return true;
        }

        public bool Open(IPAddress ipAdd, int port, ProtocolType protocol)
        {
            return true;
        }

        /// <summary>
        /// Address-based open that carries both MACs. These MACs are the ones CompareMacAdd checks
        /// against.
        /// </summary>
        public bool Open(IPAddress localIP, byte[] localMac, IPAddress remoteIP, byte[] remoteMac, int port)
        {
            return true;
        }

        public int Send(byte[] buffer, int offset, int length)
        {
            return 0;
        }

        /// <summary>
        /// Compares the MAC fields in source with localMac and remoteMac to decide whether a
        /// received packet belongs to this link.
        /// </summary>
        private bool CompareMacAdd(byte[] source, byte[] localMac, byte[] remoteMac)
        {
            return true;
        }

        public int Receive(byte[] buffer, int offset, int length)
        {
            return 0;
        }

        /// <summary>
        /// Discards pending input before the next request.
        /// </summary>
        public void clear()
        {
        }

        public void Closed()
        {
        }

        public void Dispose()
        {
        }
    }
}
