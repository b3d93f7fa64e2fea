/*
 * Holds fixed integer values in static read-only fields of a class that cannot be instantiated
 * from outside.
 */
namespace MotionController
{
	public class DeviceConstants
	{
		public static readonly int Clock = 8013;

		public static readonly int ScanCycle = 8010;

		public static readonly int UniqueId = 27;

		private DeviceConstants()
		{
		}
	}
}
