/*
 * Opens a TcpClient within a time limit, using static state that every call shares. The callback
 * records either success or the exception, then signals the static event that Connect waits on.
 * Connect resets that state and starts BeginConnect with the client as its state object. It then
 * returns the connected client, or closes the client and rethrows the stored error, or on timeout
 * closes the client and throws TimeoutException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Modbus
{
    public static class TimeOutTcpSocket
    {
        static TimeOutTcpSocket()
        {
            success = false;
            timeOutMonitor = new ManualResetEvent(false);
        }

        private static bool success;
        private static Exception exception = null;
        private static ManualResetEvent timeOutMonitor;
        public static TcpClient Connect(IPEndPoint remoteEndPoint, int timeoutMSec)
        {
            // The event is reset before starting, so that a signal left from the previous call
            // cannot make the wait return at once.
            timeOutMonitor.Reset();
            success = false;
            exception = null;
            TcpClient client = new TcpClient(remoteEndPoint.AddressFamily);
            client.BeginConnect(remoteEndPoint.Address, remoteEndPoint.Port, CallBackMethod, client);
            if (timeOutMonitor.WaitOne(timeoutMSec, false))
            {
                if (success)
                {
                    return client;
                }
                client.Close();
                throw exception;
            }
            // Closing ends the pending connect. Its callback is waited for, so that it cannot set
            // the result of the next call.
            client.Close();
            timeOutMonitor.WaitOne();
            throw new TimeoutException("TCP connect timed out");
        }
        private static void CallBackMethod(IAsyncResult asyncResult)
        {
            try
            {
                (asyncResult.AsyncState as TcpClient).EndConnect(asyncResult);
                success = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                // Setting the event in finally wakes the waiting Connect on both success and
                // failure.
                timeOutMonitor.Set();
            }
        }
    }
}
