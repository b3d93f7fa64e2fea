using System.Runtime.InteropServices;

namespace MotionController.firmware
{
	public class CFirmware
	{
		/// <summary>
		/// The file's size in 16-bit words; 0 for a file type whose size is not known here.
		/// </summary>
		public static int GetFileSize(MODBUS_FILE_TYPE type)
		{
			switch (type)
			{
				case MODBUS_FILE_TYPE.MODBUS_FILE_PLC_PROP:
					return Marshal.SizeOf(typeof(PLCProp)) / Modbus.Helper.word_bytes;
				default:
					return 0;
			}
		}
	}
}
