/*
 * Maps a Function element's Name and StoreFunctionName attributes to two strings through
 * XmlSerializer; an attribute that is absent leaves its property null.
 */
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
	public class Function
	{
		[XmlAttribute("Name")]
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		[XmlAttribute("StoreFunctionName")]
		public string StoreFunctionName
		{
			get
			{
				return this.storeFunctionName;
			}
			set
			{
				this.storeFunctionName = value;
			}
		}

		private string name;
		private string storeFunctionName;
	}
}
