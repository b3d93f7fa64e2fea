namespace MotionController
{
	/// <summary>
	/// Each value equals its numeric base, so a cast gives a radix, e.g. (int)RegFormat.Hex is 16.
	/// </summary>
	public enum RegFormat
	{
		Oct = 8,
		Dec = 10,
		Hex = 16
	}
}
