/*
 * Maps a Key element, turning each PropertyRef child into one PropertyRefElement entry in document
 * order.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
	public class EntityKeyElement
	{
		[XmlElement("PropertyRef")]
		public List<PropertyRefElement> PropertyRefs
		{
			get
			{
				return this.propertyRefs;
			}
			set
			{
				this.propertyRefs = value;
			}
		}

		private List<PropertyRefElement> propertyRefs;
	}
}
