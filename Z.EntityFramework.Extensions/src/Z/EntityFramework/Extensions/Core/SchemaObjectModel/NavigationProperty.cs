/*
 * Represents a NavigationProperty element. XmlSerializer reads Name, Relationship, FromRole and
 * ToRole as text. The XmlIgnore members hold the owning entity type, the resolved Relationship,
 * its two RelationshipEnd objects and a foreign-key flag. Nothing in this class turns the text
 * into those objects, so they stay null and false until assigned.
 */
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
	public class NavigationProperty
	{
		[XmlIgnore]
		public SchemaEntityType ParentEntity
		{
			get
			{
				return this.parentEntity;
			}
			set
			{
				this.parentEntity = value;
			}
		}

		[XmlIgnore]
		public Relationship Association
		{
			get
			{
				return this.association;
			}
			set
			{
				this.association = value;
			}
		}

		[XmlIgnore]
		public RelationshipEnd FromRoleEnd
		{
			get
			{
				return this.fromRoleEnd;
			}
			set
			{
				this.fromRoleEnd = value;
			}
		}

		[XmlIgnore]
		public RelationshipEnd ToRoleEnd
		{
			get
			{
				return this.toRoleEnd;
			}
			set
			{
				this.toRoleEnd = value;
			}
		}

		[XmlIgnore]
		public bool IsForeignKey
		{
			get
			{
				return this.isForeignKey;
			}
			set
			{
				this.isForeignKey = value;
			}
		}

		[XmlAttribute("FromRole")]
		public string FromRole
		{
			get
			{
				return this.fromRole;
			}
			set
			{
				this.fromRole = value;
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

		/// <summary>
		/// This string is the relationship name as written in the XML. The Relationship-typed
		/// Association property holds the resolved object, and the two are set independently.
		/// </summary>
		[XmlAttribute("Relationship")]
		public string Relationship
		{
			get
			{
				return this.relationship;
			}
			set
			{
				this.relationship = value;
			}
		}

		[XmlAttribute("ToRole")]
		public string ToRole
		{
			get
			{
				return this.toRole;
			}
			set
			{
				this.toRole = value;
			}
		}

		private SchemaEntityType parentEntity;
		private Relationship association;
		private RelationshipEnd fromRoleEnd;
		private RelationshipEnd toRoleEnd;
		private bool isForeignKey;
		private string fromRole;
		private string name;
		private string relationship;
		private string toRole;
	}
}
