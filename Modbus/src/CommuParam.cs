namespace Modbus {
    /// <summary>
    /// Groups the port mode with both serial and network settings, so one object can describe
    /// either kind of link.
    /// </summary>
    public class CommuParam {
        private PortType mode;
        private SerialParam serialPortParam;
        private NetParam netPortParam;

        /// <summary>
        /// Create copies pm; the settings are structs, so the copy shares nothing but the MAC arrays.
        /// </summary>
        public static CommuParam CreateDefault() { return new CommuParam { mode = PortType.Net, netPortParam = NetParam.CreateDefault() }; }
        public static CommuParam Create(CommuParam pm) { return new CommuParam { mode = pm.mode, serialPortParam = pm.serialPortParam, netPortParam = pm.netPortParam }; }

        public PortType Mode { get { return mode; } set { mode = value; } }
        public SerialParam SerialPortParam { get { return serialPortParam; } set { serialPortParam = value; } }
        public NetParam NetPortParam { get { return netPortParam; } set { netPortParam = value; } }
    }
}
