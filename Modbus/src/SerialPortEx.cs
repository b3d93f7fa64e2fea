/*
 * Wraps a native serial port object from SerialPort.dll in a managed class that can be disposed.
 * The constructor creates the native object once and keeps its handle in port_, and every public
 * member passes that handle to a native function. Results that report success are turned into true
 * when they are nonzero, while Read and Write return the native count unchanged. Close only closes
 * the port. Dispose, which the finalizer also runs, deletes the native object.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace Modbus
{
    public class SerialPortEx : IDisposable
    {
        #region DLLImport

        [DllImport("SerialPort.dll")]
        private static extern IntPtr CreateComPort();
        [DllImport("SerialPort.dll")]
        private static extern int DeleteComPort(IntPtr comPort);

        /// <summary>
        /// The port name is marshalled as a UTF-16 string.
        /// </summary>
        [DllImport("SerialPort.dll", CharSet = CharSet.Unicode)]
        private static extern int Open(IntPtr comPort, string name, int baud, int parity, int data, int stopBit, uint timeout);
        [DllImport("SerialPort.dll")]
        private static extern int SetReadTimeOut(IntPtr comPort, int value);
        [DllImport("SerialPort.dll")]
        private static extern int GetReadTimeOut(IntPtr comPort);
        [DllImport("SerialPort.dll")]
        private static extern int SetWriteTimeOut(IntPtr comPort, int value);
        [DllImport("SerialPort.dll")]
        private static extern int GetWriteTimeOut(IntPtr comPort);
        [DllImport("SerialPort.dll")]
        private static extern int IsOpened(IntPtr comPort);
        [DllImport("SerialPort.dll")]
        private static extern int ClosePort(IntPtr comPort);
        [DllImport("SerialPort.dll")]
        private static extern int Read(IntPtr comPort, byte[] buffer, int offset, int len);
        [DllImport("SerialPort.dll")]
        private static extern int Write(IntPtr comPort, byte[] buffer, int offset, int len);
        [DllImport("SerialPort.dll")]
        private static extern int ClearBuffer(IntPtr comPort);
        [DllImport("SerialPort.dll")]
        private static extern int StopWaiting(IntPtr comPort);

        #endregion        

        #region IDisposable

        public SerialPortEx()
        {
            port_ = CreateComPort();
        }

        private IntPtr port_;

        /// <summary>
        /// The finalizer deletes the native object without closing the port first.
        /// </summary>
        ~SerialPortEx() { Dispose(); }
        private void ReleasePort() { ClosePort(port_); }
        /// <summary>
        /// Suppressing finalization after deleting keeps the finalizer from running Dispose a
        /// second time.
        /// </summary>
        public void Dispose() { DeleteComPort(port_); GC.SuppressFinalize(this); }

        #endregion

        #region プロパティ

        public int ReadTimeOut { get { return GetReadTimeOut(port_); } set { SetReadTimeOut(port_, value); } }

        #endregion

        public bool ClearBuffer() { return ClearBuffer(port_) != 0; }

        public bool Close() { ReleasePort(); return true; }

        private bool IsOpen_ { get { return IsOpened(port_) != 0; } }
        public bool IsOpen { get { return IsOpen_; } }
        public bool StopWaiting() { return StopWaiting(port_) != 0; }

        /// <summary>
        /// Parity and StopBits are passed as their enum integer values, and the read timeout is
        /// passed unchanged as the last argument.
        /// </summary>
        public bool Open(string name, int baudRate, Parity parity, int dataBits, StopBits stopBits, uint readTimeOut) { return Open(port_, name, baudRate, (int)parity, dataBits, (int)stopBits, readTimeOut) != 0; }
        public int Read(byte[] buffer, int offset, int len) { return Read(port_, buffer, offset, len); }
        public int Write(byte[] buffer, int offset, int len) { return Write(port_, buffer, offset, len); }
    }
}
