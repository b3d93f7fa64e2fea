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
        /// Callers must handle a null result from these factories.
        /// </summary>
        public static CommuParam CreateDefault() { return null; }
        public static CommuParam Create(CommuParam pm) { return null; }

        public PortType Mode { get { return default(PortType); } set {} }
        public SerialParam SerialPortParam { get { return default(SerialParam); } set {} }
        public NetParam NetPortParam { get { return default(NetParam); } set {} }
    }
}
