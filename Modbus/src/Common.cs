namespace Modbus {
    /// <summary>
    /// Holds the delegates that ICommunicate and its callers share.
    /// </summary>
    public class Common {
        /// <summary>
        /// Reports a file transfer's progress: bytes moved so far out of total.
        /// </summary>
        public delegate void ReportProgressDelegate(int position, int total);
    }
}
