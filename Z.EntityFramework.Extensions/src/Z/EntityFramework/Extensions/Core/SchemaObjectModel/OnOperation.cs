/*
 * Maps an element's Action attribute to a string through XmlSerializer.
 */
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
	public class OnOperation
	{
		[XmlAttribute("Action")]
		public string Action
		{
			get
			{
				return this.action;
			}
			set
			{
				this.action = value;
			}
		}

		private string action;
	}
}
