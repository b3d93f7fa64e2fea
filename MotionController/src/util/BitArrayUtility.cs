namespace MotionController.util
{
	/// <summary>
	/// Bit n of packed bytes, least significant bit first, as CoilBuffer.toBytes packs them.
	/// </summary>
	public class BitArrayUtility
	{
		public static bool Get(byte[] buffers, int n)
		{
			return (buffers[n / 8] & (1 << (n % 8))) != 0;
		}

		public static void Set(ref byte[] buffers, int n, bool value)
		{
			if (value)
			{
				buffers[n / 8] |= (byte)(1 << (n % 8));
			}
			else
			{
				buffers[n / 8] &= (byte)~(1 << (n % 8));
			}
		}
	}
}
