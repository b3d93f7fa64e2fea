/*
 * Four value formats; members take 0 to 3 in declaration order.
 */
namespace MotionController
{
	public enum DataFormat
	{
		Dec,
		Hex,
		Unsigned,
		Float
	}
}
