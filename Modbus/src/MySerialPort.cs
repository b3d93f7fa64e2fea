/*
 * Wraps System.IO.Ports.SerialPort with an open call that returns a bool, timed byte-by-byte
 * reads, and writes that return their count; Read and Write are aliases of Receive and Send. Open
 * reconfigures the same port object, so it can be called again to reopen with other settings.
 */
namespace Modbus
{
    public class MySerialPort
    {
        private System.IO.Ports.SerialPort m_Port;
        /// <summary>
        /// Mirrors the value set through ReadTimeOut; the property returns this copy, not the
        /// port's.
        /// </summary>
        private int m_ReadTimeOut;
        private int m_WriteTimeOut;

        public MySerialPort()
        {
            m_Port = new System.IO.Ports.SerialPort();
        }

        public MySerialPort(string portName, int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits)
        {
            m_Port = new System.IO.Ports.SerialPort(portName, baudRate, parity, dataBits, stopBits);
        }

        public int ReadTimeOut
        {
            get
            {
                return m_ReadTimeOut;
            }
            set
            {
                m_ReadTimeOut = value;
                m_Port.ReadTimeout = value;
            }
        }

        public int WriteTimeOut
        {
            get
            {
                return m_WriteTimeOut;
            }
            set
            {
                m_WriteTimeOut = value;
                m_Port.WriteTimeout = value;
            }
        }

        public bool Open(string portName, int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits, int timeOut)
        {
            // Closing first lets the settings change, since SerialPort refuses a new port name
            // while open.
            Close();
            m_Port.PortName = portName;
            m_Port.BaudRate = baudRate;
            m_Port.Parity = parity;
            m_Port.DataBits = dataBits;
            m_Port.StopBits = stopBits;
            // Set through the property so the cached value and the port agree.
            ReadTimeOut = timeOut;
            try
            {
                m_Port.Open();
                return true;
            }
            catch (System.Exception)
            {
                // Any failure to open is reported as false, and the exception is dropped.
                return false;
            }
        }

        public bool Close()
        {
            m_Port.Close();
            return true;
        }

        public bool IsOpen
        {
            get
            {
                return m_Port.IsOpen;
            }
        }

        public void ClearBuffer()
        {
            m_Port.DiscardInBuffer();
            m_Port.DiscardOutBuffer();
        }

        private bool ReadByte(out byte result)
        {
            result = 0;
            try
            {
                int value = m_Port.ReadByte();
                result = (byte)value;
                // A read timeout ends the read as false, and a negative value also counts as no
                // byte.
                return value >= 0;
            }
            catch (System.TimeoutException)
            {
                return false;
            }
        }

        public int Receive(byte[] buffer, int offset, int count)
        {
            int received = 0;
            // Reads one byte at a time until count bytes arrive or a read times out. The timeout
            // therefore applies per byte, and the return is the number of bytes read. Example:
            // count 5 with only 3 bytes arriving returns 3 after one timeout.
            while (received < count && ReadByte(out buffer[offset + received]))
            {
                received++;
            }
            return received;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return Receive(buffer, offset, count);
        }

        public int Send(byte[] buffer, int offset, int count)
        {
            // SerialPort.Write blocks until all bytes are written or throws, so count is returned
            // as is and failures surface as exceptions.
            m_Port.Write(buffer, offset, count);
            return count;
        }

        public int Write(byte[] buffer, int offset, int count)
        {
            return Send(buffer, offset, count);
        }
    }
}
