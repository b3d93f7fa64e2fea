namespace Modbus {
    /// <summary>
    /// Holds no members, so nothing in this file depends on it.
    /// </summary>
    public class Common {
    }
}
