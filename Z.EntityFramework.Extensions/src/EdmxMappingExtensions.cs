/*
 * Serializes a DbContext's model to EDMX XML and builds SqlBulkCopy column mappings for an entity
 * type from the cached schema model. Mappings are built once for each pair of context type name
 * and entity type name, then served from a shared static ConcurrentDictionary. Later calls for the
 * same pair return the same list instance without reading the model again.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal static class EdmxMappingExtensions
{
    /// <summary>
    /// The key is a fixed prefix, the context type name and the entity type name, joined with
    /// semicolons. Nothing in this class removes entries.
    /// </summary>
    internal static ConcurrentDictionary<string, List<SqlBulkCopyColumnMapping>> ColumnMappingCache = new ConcurrentDictionary<string, List<SqlBulkCopyColumnMapping>>();

    internal static XDocument WriteEdmxDocument(this System.Data.Entity.DbContext context)
    {
        XDocument document;

        // EdmxWriter writes into an in-memory buffer. The XmlWriter is disposed before reading so
        // that all of its output is flushed into the stream.
        using (MemoryStream stream = new MemoryStream())
        {
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
            {
                EdmxWriter.WriteEdmx(context, writer);
            }

            // Rewinds the stream to the start; otherwise XDocument.Load would begin at the end of
            // the written data and find no root element.
            stream.Position = 0;
            document = XDocument.Load(stream);
        }

        return document;
    }

    #region GetSqlBulkColumnMapping

    /// <summary>
    /// Maps each storage-mapped, non-computed scalar accessor to its column. Association columns
    /// use the source name "DRALAVEL_Association_" + column name; all others use the accessor path.
    /// If typeName is not in the conceptual model, entityType is null and the access below throws.
    /// </summary>
    internal static IEnumerable<SqlBulkCopyColumnMapping> GetBulkColumnMappings(this System.Data.Entity.DbContext context, string typeName)
    {
        string contextTypeName = DbContextExtensions.GetContextTypeName(context);
        string cacheKey = "Z.EntityFramework.Extensions.GetSqlBulkColumnMapping;" + contextTypeName + ";" + typeName;

        if (ColumnMappingCache.ContainsKey(cacheKey))
        {
            return ColumnMappingCache[cacheKey];
        }

        SchemaEntityType entityType = DbContextDataExtensions.GetCachedModel(context).ConceptualModel.EntityTypes.Find(delegate(SchemaEntityType schemaEntityType)
        {
            return schemaEntityType.Name == typeName;
        });

        List<SqlBulkCopyColumnMapping> list = new List<SqlBulkCopyColumnMapping>();
        entityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(r => r.IsStorageMapped && !r.IsComputed).ToList().ForEach(p =>
        {
            if (p.IsMappedDirectedToAssociationTable)
            {
                list.Add(new SqlBulkCopyColumnMapping("DRALAVEL_Association_" + p.ColumnName, p.ColumnName));
            }
            else
            {
                list.Add(new SqlBulkCopyColumnMapping(p.AccessorPath, p.ColumnName));
            }
        });

        // If two threads miss the cache at the same time, both build a list and the last write
        // wins.
        ColumnMappingCache[cacheKey] = list;

        return list;
    }

    #endregion
}
