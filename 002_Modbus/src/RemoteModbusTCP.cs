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
        /// </summary>
        public ModbusResult RemoteLink(string mac, string user, string password)
        {
            return null;
        }
    }
}
