using System;
using System.Net;
using System.Net.Sockets;

namespace Modbus
{
    public static class SocketExtensions
    {
        public static void Connect(this Socket socket, string host, int port, TimeSpan timeout)
        { }
        /// <summary>
        /// This overload takes a list of addresses instead of resolving a host name.
        /// </summary>
        public static void Connect(this Socket socket, IPAddress[] addresses, int port, TimeSpan timeout)
        { }        

        /// <summary>
        /// Both overloads pass their own BeginConnect variant here, so the timeout handling is
        /// shared.
        /// </summary>
        private static void ConnectInternal(
            Socket socket, 
            Func<Socket, AsyncCallback, object, IAsyncResult> beginConnect, TimeSpan timeout)
        { }
    }
}
