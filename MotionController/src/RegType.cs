/*
 * Serializable register kinds; None is -1 and M to TG take 0 to 6.
 */
using System;

namespace MotionController
{
	[Serializable]
	public enum RegType
	{
		None = -1,
		M,
		S,
		T,
		C,
		Y,
		X,
		TG,
		/// <summary>
		/// Numbering restarts here at 256, so R is 257, TN 258, CN 259 and ER 260.
		/// </summary>
		D = 256,
		R,
		TN,
		CN,
		ER
	}
}
