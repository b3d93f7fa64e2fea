/*
 * Two categories stored in one byte: Bit is 0, Reg is 1.
 */
namespace MotionController
{
	public enum DataType : byte
	{
		Bit,
		Reg
	}
}
