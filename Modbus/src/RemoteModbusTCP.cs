using System.Text;

namespace Modbus
{
    /// <summary>
    /// ModbusTCP with a RemoteLink step for reaching a device remotely.
    /// </summary>
    public class RemoteModbusTCP : ModbusTCP
    {
        public RemoteModbusTCP(IDevice port, WaitEvent wait)
            : base(port, wait)
        {
        }

        /// <summary>
        /// Authenticates to the device identified by mac, using user and password.
        /// mac is 12 hex digits.
        /// Device code 0x44: request [44][6 MAC bytes][n][n bytes of user][m][m bytes of password]
        /// to station 0; reply [44] when the device accepts, an exception reply when it refuses.
        /// </summary>
        public ModbusResult RemoteLink(string mac, string user, string password)
        {
            byte[] macText = Encoding.ASCII.GetBytes(mac);
            byte[] macBytes = null;
            ModbusResult result = DataBaseCheck(macText, macText.Length, ref macBytes, 6);
            if (result != ModbusResult.Ok)
            {
                return result;
            }
            return Request(0, (byte[] s, ref int i, out int r) =>
            {
                _proxy.writeByte(s, ref i, (byte)ModbusFuncCode.Login_Server);
                _proxy.write(s, ref i, macBytes, 0, macBytes.Length);
                foreach (string field in new[] { user, password })
                {
                    _proxy.writeByte(s, ref i, field.Length);
                    _proxy.write(s, ref i, Encoding.ASCII.GetBytes(field), 0, field.Length);
                }
                r = ModbusTCP.MBAP_HEAD_LEN + 1;
                return ModbusResult.Ok;
            }, (byte[] b, ref int i) => _proxy.readByte(b, ref i) == (byte)ModbusFuncCode.Login_Server ? ModbusResult.Ok : ModbusResult.Err);
        }
    }
}
