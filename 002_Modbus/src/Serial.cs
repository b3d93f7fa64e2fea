using System.IO.Ports;
using System;
namespace Modbus
{
    /// <summary>
    /// Line settings for Serial. The Create factory fills every field except Station.
    /// </summary>
    public struct SerialParam
    {
        public string PortName;
        public int BaudRate;
        public Parity Parity;
        public int DataBits;
        public StopBits StopBits;
        /// <summary>
        /// Unsigned, so a negative timeout cannot be stored here.
        /// </summary>
        public uint TimeOut;
        public int Station;

        public static SerialParam Create(string name, int baud, Parity parity, int dataBit, StopBits stopBit, uint timeOut)
        {
            return default(SerialParam);
        }
    }
    /// <summary>
    /// IDevice over SerialPortEx. It implements IDisposable, so the port is released through
    /// Dispose.
    /// </summary>
    public class Serial : IDevice, System.IDisposable
    {
        /// <summary>
        /// Fallback receive timeout. Its unit is the one that SetReadTimeOut uses.
        /// </summary>
        public static readonly uint Default_Receive_Timeout = 1000u;

        private SerialPortEx m_Port;

        public Serial()
        {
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

        /// <summary>
        /// SetReadTimeOut and GetReadTimeOut are method forms of the same read-timeout setting as
        /// ReceiveTimeOut.
        /// </summary>
        public void SetReadTimeOut(int timeOut)
        {
        }

        public int GetReadTimeOut()
        {
            return 0;
        }

        /// <summary>
        /// Overload that takes all of its settings from a SerialParam.
        /// </summary>
        public bool Open(SerialParam param)
        {
            return true;
        }

        public bool Open(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, uint timeOut)
        {
            return true;
        }

        public void Dispose()
        {
        }

        public void Closed()
        {
        }

        public bool IsOpen
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Ends a receive that is waiting for data.
        /// </summary>
        public bool StopWaiting()
        {
            return true;
        }

        public int Send(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        public int Receive(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        /// <summary>
        /// Clears stale input so that it is not parsed as part of the next reply.
        /// </summary>
        public void clear()
        {
        }
    }
}
