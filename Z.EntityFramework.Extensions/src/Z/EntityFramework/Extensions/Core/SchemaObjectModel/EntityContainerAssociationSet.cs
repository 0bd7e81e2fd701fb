/*
 * Describes one AssociationSet element of an entity container. XmlSerializer fills Name,
 * AssociationName and the repeated End children. The XmlIgnore members carry resolved objects and
 * flags that serialization never sets. Each of the six bool flags starts false and has its own
 * field, so setting one leaves the others unchanged.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
	public class EntityContainerAssociationSet
	{
		[XmlIgnore]
		internal bool IsInsertRequired
		{
			get
			{
				return this.isMapped;
			}
			set
			{
				this.isMapped = value;
			}
		}

		[XmlIgnore]
		internal bool IsKeyRestoreRequired
		{
			get
			{
				return this.isValidated;
			}
			set
			{
				this.isValidated = value;
			}
		}

		[XmlIgnore]
		internal bool IsJunctionTable
		{
			get
			{
				return this.isDirty;
			}
			set
			{
				this.isDirty = value;
			}
		}

		[XmlIgnore]
		internal bool IsForeignKeyUpdate
		{
			get
			{
				return this.isResolved;
			}
			set
			{
				this.isResolved = value;
			}
		}

		[XmlIgnore]
		internal bool IsParentUpdateRequired
		{
			get
			{
				return this.isProcessed;
			}
			set
			{
				this.isProcessed = value;
			}
		}

		[XmlIgnore]
		internal bool IsGenerated
		{
			get
			{
				return this.isGenerated;
			}
			set
			{
				this.isGenerated = value;
			}
		}

		/// <summary>
		/// Stays null until assigned, because nothing in this class derives it from the XML
		/// attributes.
		/// </summary>
		[XmlIgnore]
		public AssociationSetMapping AssociationSetMapping
		{
			get
			{
				return this.associationSetMapping;
			}
			set
			{
				this.associationSetMapping = value;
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
		/// Holds the relationship name as text. The Association property holds the resolved
		/// Relationship object, and this class does not keep the two in step.
		/// </summary>
		[XmlAttribute("Association")]
		public string AssociationName
		{
			get
			{
				return this.associationName;
			}
			set
			{
				this.associationName = value;
			}
		}

		/// <summary>
		/// Each End child element becomes one entry, in document order.
		/// </summary>
		[XmlElement("End")]
		public List<EntityContainerAssociationSetEnd> Ends
		{
			get
			{
				return this.ends;
			}
			set
			{
				this.ends = value;
			}
		}

		private bool isMapped;
		private bool isValidated;
		private bool isDirty;
		private bool isResolved;
		private bool isProcessed;
		private bool isGenerated;
		private AssociationSetMapping associationSetMapping;
		private Relationship association;
		private string name;
		private string associationName;
		private List<EntityContainerAssociationSetEnd> ends;
	}
}
