using System.Xml;
using System.Xml.Schema;

namespace MotionController.parse
{
	/// <summary>
	/// The schemas of the XML files, embedded in the assembly as MotionController.parse.NAME.xsd.
	/// </summary>
	public class FuncXMLSchema
	{
		public enum SchemaType
		{
			RegisterDefine
		}

		public static XmlSchema GetSchema(SchemaType type)
		{
			using (var stream = typeof(FuncXMLSchema).Assembly.GetManifestResourceStream("MotionController.parse." + type + ".xsd"))
			{
				return XmlSchema.Read(XmlReader.Create(stream), null);
			}
		}
	}
}
