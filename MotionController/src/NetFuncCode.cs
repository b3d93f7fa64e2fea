namespace MotionController
{
	/// <summary>
	/// Network function codes; Max is 3, one past the highest other code.
	/// </summary>
	public enum NetFuncCode
	{
		None = 0,
		Find_Dev = 1,
		Dev_Reply = 2,
		Max = 3
	}
}
