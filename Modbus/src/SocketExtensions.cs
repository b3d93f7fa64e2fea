/*
 * Adds Connect overloads to Socket that limit how long a connect may take. Both overloads pass
 * their own BeginConnect call to one shared helper.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Modbus
{
    public static class SocketExtensions
    {
        public static void Connect(this Socket socket, string host, int port, TimeSpan timeout)
        { ConnectInternal(socket, (s, callback, state) => s.BeginConnect(host, port, callback, state), timeout); }
        public static void Connect(this Socket socket, IPAddress[] addresses, int port, TimeSpan timeout)
        { ConnectInternal(socket, (s, callback, state) => s.BeginConnect(addresses, port, callback, state), timeout); }        

        private static void ConnectInternal(
            Socket socket, 
            Func<Socket, AsyncCallback, object, IAsyncResult> beginConnect, TimeSpan timeout)
        {
            IAsyncResult result = beginConnect(socket, null, null);
            // The socket is closed on timeout so that the pending attempt ends, and a
            // SocketException with TimedOut is thrown. Otherwise EndConnect rethrows any connect
            // error.
            if (!result.AsyncWaitHandle.WaitOne(timeout))
            {
                socket.Close();
                throw new SocketException((int)SocketError.TimedOut);
            }
            socket.EndConnect(result);
        }
    }
}
