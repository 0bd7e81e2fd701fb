/*
 * Maps a PropertyRef element's Name attribute; the Property link is XmlIgnore and stays null until
 * assigned.
 */
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
	public class PropertyRefElement
	{
		[XmlIgnore]
		public Property Property
		{
			get
			{
				return this.property;
			}
			set
			{
				this.property = value;
			}
		}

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

		private Property property;
		private string name;
	}
}
