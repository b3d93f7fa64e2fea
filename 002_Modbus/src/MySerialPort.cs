namespace Modbus
{
    /// <summary>
    /// Wrapper around System.IO.Ports.SerialPort that keeps its own read and write timeouts.
    /// </summary>
    public class MySerialPort
    {
        private System.IO.Ports.SerialPort m_Port;
        private int m_ReadTimeOut;
        private int m_WriteTimeOut;

        public MySerialPort()
        {
        }

        public MySerialPort(string portName, int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits)
        {
        }

        public int ReadTimeOut
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        public int WriteTimeOut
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
        /// Opens the named port with the given line settings. timeOut is passed separately from the
        /// other line settings.
        /// </summary>
        public bool Open(string portName, int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits, int timeOut)
        {
            return true;
        }

        public bool Close()
        {
            return true;
        }

        public bool IsOpen
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Clears buffered data so that stale bytes are not taken as part of the next reply.
        /// </summary>
        public void ClearBuffer()
        {
        }

        /// <summary>
        /// Reads a single byte. It reports success through its return value, so callers can tell a
        /// timeout from a byte of value 0.
        /// </summary>
        private bool ReadByte(out byte result)
        {
            result = 0;
            return true;
        }

        /// <summary>
        /// Receive and Read share one signature. Both return the number of bytes placed into buffer
        /// starting at offset.
        /// </summary>
        public int Receive(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        public int Send(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        public int Write(byte[] buffer, int offset, int count)
        {
            return 0;
        }
    }
}
