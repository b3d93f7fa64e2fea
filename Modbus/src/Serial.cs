/*
 * Presents a SerialPortEx as an IDevice for the Modbus code, passing opening, timeouts, sending,
 * receiving and clearing straight to it. The receive timeout starts at Default_Receive_Timeout,
 * and SerialParam bundles the settings for Open; Station travels alongside them but Open does not
 * use it.
 */
using System.IO.Ports;
using System;
namespace Modbus
{
    public struct SerialParam
    {
        public string PortName;
        public int BaudRate;
        public Parity Parity;
        public int DataBits;
        public StopBits StopBits;
        /// <summary>
        /// Passed unchanged to SerialPortEx.Open as its timeout.
        /// </summary>
        public uint TimeOut;
        public int Station;

        public static SerialParam Create(string name, int baud, Parity parity, int dataBit, StopBits stopBit, uint timeOut)
        {
            return new SerialParam { PortName = name, BaudRate = baud, Parity = parity, DataBits = dataBit, StopBits = stopBit, TimeOut = timeOut };
        }
    }
    public class Serial : IDevice, System.IDisposable
    {
        /// <summary>
        /// Applied to the port in the constructor, before any Open.
        /// </summary>
        public static readonly uint Default_Receive_Timeout = 1000u;

        private SerialPortEx m_Port;

        public Serial()
        {
            m_Port = new SerialPortEx();
            m_Port.ReadTimeOut = (int)Default_Receive_Timeout;
        }

        public int ReceiveTimeOut
        {
            get
            {
                return m_Port.ReadTimeOut;
            }
            set
            {
                m_Port.ReadTimeOut = value;
            }
        }

        /// <summary>
        /// SetReadTimeOut and GetReadTimeOut are method forms of ReceiveTimeOut.
        /// </summary>
        public void SetReadTimeOut(int timeOut)
        {
            ReceiveTimeOut = timeOut;
        }

        public int GetReadTimeOut()
        {
            return ReceiveTimeOut;
        }

        public bool Open(SerialParam param)
        {
            return Open(param.PortName, param.BaudRate, param.Parity, param.DataBits, param.StopBits, param.TimeOut);
        }

        public bool Open(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, uint timeOut)
        {
            return m_Port.Open(portName, baudRate, parity, dataBits, stopBits, timeOut);
        }

        public void Dispose()
        {
            m_Port.Dispose();
        }

        public void Closed()
        {
            m_Port.Close();
        }

        public bool IsOpen
        {
            get
            {
                return m_Port.IsOpen;
            }
        }

        public bool StopWaiting()
        {
            return m_Port.StopWaiting();
        }

        public int Send(byte[] buffer, int offset, int count)
        {
            return m_Port.Write(buffer, offset, count);
        }

        public int Receive(byte[] buffer, int offset, int count)
        {
            return m_Port.Read(buffer, offset, count);
        }

        /// <summary>
        /// Empties the port buffers; ModbusRTU calls it before each send.
        /// </summary>
        public void clear()
        {
            m_Port.ClearBuffer();
        }
    }
}
