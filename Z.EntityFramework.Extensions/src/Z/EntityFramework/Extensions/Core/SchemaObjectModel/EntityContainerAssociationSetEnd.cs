/*
 * Models one End of an association set. XmlSerializer reads the Role and EntitySet attributes as
 * text. The three XmlIgnore references hold the resolved entity set, relationship end and end
 * mapping, and they stay null until assigned.
 */
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
	public class EntityContainerAssociationSetEnd
	{
		[XmlIgnore]
		public EntityContainerEntitySet EntitySet
		{
			get
			{
				return this.entitySet;
			}
			set
			{
				this.entitySet = value;
			}
		}

		[XmlIgnore]
		public RelationshipEnd AssociationEnd
		{
			get
			{
				return this.associationEnd;
			}
			set
			{
				this.associationEnd = value;
			}
		}

		[XmlIgnore]
		public EndPropertyMapping AssociationEndMapping
		{
			get
			{
				return this.associationEndMapping;
			}
			set
			{
				this.associationEndMapping = value;
			}
		}

		[XmlAttribute("Role")]
		public string Role
		{
			get
			{
				return this.role;
			}
			set
			{
				this.role = value;
			}
		}

		/// <summary>
		/// Holds the entity set name as text from the XML. The EntitySet property keeps the
		/// resolved object separately, and changing this name does not update it.
		/// </summary>
		[XmlAttribute("EntitySet")]
		public string EntitySetName
		{
			get
			{
				return this.entitySetName;
			}
			set
			{
				this.entitySetName = value;
			}
		}

		private EntityContainerEntitySet entitySet;
		private RelationshipEnd associationEnd;
		private EndPropertyMapping associationEndMapping;
		private string role;
		private string entitySetName;
	}
}
