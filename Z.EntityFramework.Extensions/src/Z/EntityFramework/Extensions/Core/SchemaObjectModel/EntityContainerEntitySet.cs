/*
 * Describes one entity set and turns its Schema and Table attributes into a table name quoted for
 * the target database. GetDestinationTableName first checks EntityFrameworkManager.CustomProvider.
 * When a custom provider is set, only the two Oracle provider types produce a name. When none is
 * set, the runtime type name of the context's connection picks the format. Any case that matches
 * nothing ends in an exception. The other members are XmlSerializer attributes, plus XmlIgnore
 * links and inheritance flags that start unset.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Xml.Serialization;
using Z.BulkOperations;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
	public class EntityContainerEntitySet
	{
		public EntityContainerEntitySet()
		{
			// Only this list is created up front, so ends can be added without a null check; the
			// other list members start null.
			this.AssociationSetEnds = new List<EntityContainerAssociationSetEnd>();
		}

		public string GetDestinationTableName(DbContext context)
		{
			CustomProvider customProvider = EntityFrameworkManager.CustomProvider;
			if (customProvider != null)
			{
				// Oracle names get no brackets, and a Schema of dbo or [dbo] is dropped. For
				// example, Schema HR with Table ORDERS gives HR.ORDERS, while Schema dbo gives
				// ORDERS. A custom provider of any other type skips this block and reaches the
				// exception.
				if (EntityFrameworkManager.CustomProvider.provider == ProviderType.Oracle || EntityFrameworkManager.CustomProvider.provider == ProviderType.OracleDevArt)
				{
					if (!string.IsNullOrEmpty(this.Schema) && this.Schema != "dbo" && this.Schema != "[dbo]")
					{
						return this.Schema + "." + this.Table;
					}
					return this.Table;
				}
			}
			else
			{
				// The short type name selects the branch, and the full name catches wrapper
				// connections by their namespace prefix.
				string name = context.Database.Connection.GetType().Name;
				string fullName = context.Database.Connection.GetType().FullName;
				// A wrapper connection counts as SQL Server when ConnectionInspector finds a
				// SqlConnection inside it. In that case Schema sales with Table Orders gives
				// [sales].[Orders], and an empty Schema gives [Orders].
				if (name == "SqlConnection" || (name == "GlimpseDbConnection" && ConnectionInspector.GetGlimpseInnerConnection(context.Database.Connection) is SqlConnection) || (fullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionInspector.GetProfilerInnerConnection(context.Database.Connection) is SqlConnection))
				{
					if (!string.IsNullOrEmpty(this.Schema))
					{
						return "[" + this.Schema + "].[" + this.Table + "]";
					}
					return "[" + this.Table + "]";
				}
				else if (name == "SqlCeConnection")
				{
					// This provider and the next two get the bare table name, and Schema is
					// ignored.
					return this.Table;
				}
				else if (name == "MySqlConnection" || name == "DevArt")
				{
					return this.Table;
				}
				else if (name == "SQLiteConnection")
				{
					return this.Table;
				}
				else if (name == "NpgsqlConnection")
				{
					// PostgreSQL names are double-quoted, which keeps their case. Schema public
					// with Table Orders gives "public"."Orders".
					if (!string.IsNullOrEmpty(this.Schema))
					{
						return "\"" + this.Schema + "\".\"" + this.Table + "\"";
					}
					return "\"" + this.Table + "\"";
				}
				else if (name == "OracleConnection" || (fullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionInspector.GetProfilerInnerConnection(context.Database.Connection).GetType().Name == "OracleConnection"))
				{
					if (!string.IsNullOrEmpty(this.Schema) && this.Schema != "dbo" && this.Schema != "[dbo]")
					{
						return this.Schema + "." + this.Table;
					}
					return this.Table;
				}
				else if (name == "EffortConnection")
				{
					// Schema is joined with a dot here without checking whether it is empty.
					return this.Schema + "." + this.Table;
				}
			}
			// Reached for any connection type not listed above, or for a custom provider that is
			// not one of the Oracle types.
			throw new Exception(ErrorMessages.TableNotFoundMessage);
		}

		[XmlIgnore]
		internal List<Relationship> SelfReferencingRelationships
		{
			get
			{
				return this.relationships;
			}
			set
			{
				this.relationships = value;
			}
		}

		/// <summary>
		/// IsTPC, IsTPH and IsTPT are independent booleans that start false and are only ever set
		/// from outside.
		/// </summary>
		[XmlIgnore]
		public bool IsTPC
		{
			get
			{
				return this.isTPC;
			}
			set
			{
				this.isTPC = value;
			}
		}

		[XmlIgnore]
		public bool IsTPH
		{
			get
			{
				return this.isTPH;
			}
			set
			{
				this.isTPH = value;
			}
		}

		[XmlIgnore]
		public bool IsTPT
		{
			get
			{
				return this.isTPT;
			}
			set
			{
				this.isTPT = value;
			}
		}

		[XmlIgnore]
		public EntitySetMapping EntitySetMapping
		{
			get
			{
				return this.entitySetMapping;
			}
			set
			{
				this.entitySetMapping = value;
			}
		}

		[XmlIgnore]
		public SchemaEntityType EntityType
		{
			get
			{
				return this.entityType;
			}
			set
			{
				this.entityType = value;
			}
		}

		[XmlIgnore]
		public List<EntityContainerAssociationSetEnd> AssociationSetEnds
		{
			get
			{
				return this.associationSetEnds;
			}
			set
			{
				this.associationSetEnds = value;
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

		[XmlAttribute("EntityType")]
		public string EntityTypeName
		{
			get
			{
				return this.entityTypeName;
			}
			set
			{
				this.entityTypeName = value;
			}
		}

		[XmlAttribute("Schema")]
		public string Schema
		{
			get
			{
				return this.schema;
			}
			set
			{
				this.schema = value;
			}
		}

		[XmlAttribute("Type")]
		public string Type
		{
			get
			{
				return this.type;
			}
			set
			{
				this.type = value;
			}
		}

		[XmlAttribute("Table")]
		public string Table
		{
			get
			{
				return this.table;
			}
			set
			{
				this.table = value;
			}
		}

		private List<Relationship> relationships;
		private bool isTPC;
		private bool isTPH;
		private bool isTPT;
		private EntitySetMapping entitySetMapping;
		private SchemaEntityType entityType;
		private List<EntityContainerAssociationSetEnd> associationSetEnds;
		private string name;
		private string entityTypeName;
		private string schema;
		private string type;
		private string table;
	}
}
