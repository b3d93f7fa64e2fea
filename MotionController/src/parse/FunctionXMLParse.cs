using System.IO;

namespace MotionController.parse
{
	public class FunctionXMLParse
	{
		/// <summary>
		/// The folder of the XML files, beside the assembly, with a trailing slash.
		/// </summary>
		public static string XmlHome
		{
			get
			{
				return Path.Combine(Path.GetDirectoryName(typeof(FunctionXMLParse).Assembly.Location), "xml") + "/";
			}
		}
	}
}
