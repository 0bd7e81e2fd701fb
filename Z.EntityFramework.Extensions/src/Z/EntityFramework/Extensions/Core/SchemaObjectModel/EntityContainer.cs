/*
 * Holds one entity container as read by XmlSerializer. The Name and LazyLoadingEnabled attributes
 * become scalar members, and the repeated EntitySet and AssociationSet child elements fill the two
 * public lists directly, with no wrapper element. Serialization skips the three XmlIgnore
 * dictionaries, so they start null and change only through their setters.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
	public class EntityContainer
	{
		[XmlIgnore]
		internal Dictionary<string, EntityContainerEntitySet> EntitySetsByName
		{
			get
			{
				return this.entitySetLookup;
			}
			set
			{
				this.entitySetLookup = value;
			}
		}

		[XmlIgnore]
		internal Dictionary<string, EntityContainerAssociationSet> AssociationSetsByName
		{
			get
			{
				return this.associationSetLookup;
			}
			set
			{
				this.associationSetLookup = value;
			}
		}

		/// <summary>
		/// Has the same value type as AssociationSetsByName but its own backing dictionary, so the
		/// two lookups can hold different keys and entries.
		/// </summary>
		[XmlIgnore]
		internal Dictionary<string, EntityContainerAssociationSet> AssociationTypesByName
		{
			get
			{
				return this.associationSetRoleLookup;
			}
			set
			{
				this.associationSetRoleLookup = value;
			}
		}

		/// <summary>
		/// This is a public field rather than a property, but XmlSerializer maps both the same way.
		/// </summary>
		[XmlAttribute("Name")]
		public string Name;
		[XmlAttribute("LazyLoadingEnabled")]
		public bool LazyLoadingEnabled
		{
			get
			{
				return this.lazyLoadingEnabled;
			}
			set
			{
				this.lazyLoadingEnabled = value;
			}
		}

		[XmlElement("EntitySet")]
		public List<EntityContainerEntitySet> EntitySets
		{
			get
			{
				return this.entitySets;
			}
			set
			{
				this.entitySets = value;
			}
		}

		[XmlElement("AssociationSet")]
		public List<EntityContainerAssociationSet> AssociationSets
		{
			get
			{
				return this.associationSets;
			}
			set
			{
				this.associationSets = value;
			}
		}

		private Dictionary<string, EntityContainerEntitySet> entitySetLookup;
		private Dictionary<string, EntityContainerAssociationSet> associationSetLookup;
		private Dictionary<string, EntityContainerAssociationSet> associationSetRoleLookup;
		private bool lazyLoadingEnabled;
		private List<EntityContainerEntitySet> entitySets;
		private List<EntityContainerAssociationSet> associationSets;
	}
}
