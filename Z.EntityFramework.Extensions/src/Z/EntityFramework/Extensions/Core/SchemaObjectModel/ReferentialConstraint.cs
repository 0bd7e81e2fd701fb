/*
 * Maps a ReferentialConstraint element. Its single Principal and Dependent children each
 * deserialize into a ReferencialConstraintRoleElement, and a child that is absent leaves its
 * property null.
 */
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
	public class ReferentialConstraint
	{
		[XmlElement("Principal")]
		public ReferencialConstraintRoleElement Principal
		{
			get
			{
				return this.principal;
			}
			set
			{
				this.principal = value;
			}
		}

		[XmlElement("Dependent")]
		public ReferencialConstraintRoleElement Dependent
		{
			get
			{
				return this.dependent;
			}
			set
			{
				this.dependent = value;
			}
		}

		private ReferencialConstraintRoleElement principal;
		private ReferencialConstraintRoleElement dependent;
	}
}
