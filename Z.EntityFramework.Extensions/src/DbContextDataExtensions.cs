/*
 * Extension methods on DbContext that turn an entity list into a lazy IDataReader, an eagerly
 * filled DataTable, or a DataSet with one table per inheritance type, plus helpers for scope
 * providers, the licence check, and getting the DbContext back from a query. Every builder follows
 * the same path. It materializes the list once, resolves the element type, and looks up the
 * conceptual entity type by name in the model that GetCachedModel caches per context type. It then
 * rejects unsupported TPC/TPH shapes, adds columns, and handles DbGeometry/DbGeography columns.
 * The DataSet builder calls ToDataTable once per table, so all table rules apply to each of its
 * tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Spatial;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;

using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal static class DbContextDataExtensions
{
    /// <summary>
    /// Each AsContext* method builds a new provider around the given context on every call, and
    /// nothing is cached or shared between calls.
    /// </summary>
    public static ScopeProviderA AsContextSession(this DbContext context)
    {
        return new ScopeProviderA(context);
    }

    public static ScopeProviderB AsContextTransaction(this DbContext context)
    {
        return new ScopeProviderB(context);
    }

    public static ScopeProviderD AsContextBatch(this DbContext context)
    {
        return new ScopeProviderD(context);
    }

    public static SqlServerScopeProvider AsContextMerger(this DbContext context)
    {
        return new SqlServerScopeProvider(context);
    }

    public static ScopeProviderE AsContextCopier(this DbContext context)
    {
        return new ScopeProviderE(context);
    }

    /// <summary>
    /// Throws the licence manager's message, for the provider of the context's connection, when no
    /// valid licence has been added. BulkSaveChanges and the query executors call it before they
    /// touch the database.
    /// </summary>
    internal static void VerifyLicense(this DbContext context)
    {
        // SqlServer is the default, so any connection whose simple type name is not one of the
        // three below is validated as SqlServer. Matching uses the class name only, not its
        // namespace.
        Z.BulkOperations.ProviderType provider = Z.BulkOperations.ProviderType.SqlServer;
        switch (context.Database.Connection.GetType().Name)
        {
            case "NpgsqlConnection":
                provider = Z.BulkOperations.ProviderType.PostgreSql;
                break;
            case "MySqlConnection":
                provider = Z.BulkOperations.ProviderType.MySql;
                break;
            case "SQLiteConnection":
                provider = Z.BulkOperations.ProviderType.SQLite;
                break;
        }

        string errorMessage;
        if (!LicenseManager.ValidateLicense(out errorMessage, provider))
        {
            throw new Exception(errorMessage);
        }
    }

    /// <summary>
    /// The model is loaded once per context type name and stored with a default CacheItemPolicy,
    /// which sets no expiration. Later calls from any instance of the same context type get that
    /// first model without reloading it.
    /// </summary>
    public static DbModel GetCachedModel(this DbContext context)
    {
        ObjectCache cache = EntityFrameworkManager.Cache;
        // For a context type name N, the key is "Z.EntityFramework.Extensions.GetModel;" followed
        // by N.
        string key = "Z.EntityFramework.Extensions.GetModel;" + DbContextExtensions.GetContextTypeName(context);
        DbModel model;

        if (cache.Contains(key))
        {
            model = (DbModel) cache[key];
        }
        else
        {
            model = ModelLoader.LoadDbModel(context);
            cache.Add(new CacheItem(key, model), new CacheItemPolicy());
        }

        return model;
    }

    public static System.Data.Entity.Core.Objects.ObjectContext GetObjectContext(this DbContext context)
    {
        // Every DbContext implements IObjectContextAdapter, so this cast does not fail for a
        // non-null context.
        return ((System.Data.Entity.Infrastructure.IObjectContextAdapter) context).ObjectContext;
    }

    public static System.Data.IDataReader ToDataReader<TEntity>(this DbContext context, IEnumerable<TEntity> list)
    {
        // All public and internal ToDataReader overloads end in BuildDataReader or
        // BuildDataReaderByName. Only ToDataReaderWithMembers passes a non-null cyclingEntities
        // list.
        return DbContextDataExtensions.BuildDataReader<TEntity>(context, list, typeof (TEntity), null, false, false);
    }

    public static System.Data.IDataReader ToDataReader<TEntity>(this DbContext context, IEnumerable<TEntity> list, Type type, bool insertToTable = false, bool keepGraph = false)
    {
        return DbContextDataExtensions.BuildDataReader<TEntity>(context, list, type, null, insertToTable, keepGraph);
    }

    public static System.Data.IDataReader ToDataReader<TEntity>(this DbContext context, IEnumerable<TEntity> list, string type, bool insertToTable = false, bool keepGraph = false)
    {
        return DbContextDataExtensions.BuildDataReaderByName<TEntity>(context, list, type, null, insertToTable, keepGraph);
    }

    internal static System.Data.IDataReader ToDataReaderWithMembers<TEntity>(this DbContext context, IEnumerable<TEntity> list, List<object> cyclingEntities, bool insertToTable = false)
    {
        return DbContextDataExtensions.BuildDataReader<TEntity>(context, list, typeof (TEntity), cyclingEntities, insertToTable, false);
    }

    /// <summary>
    /// Builds the reader's column layout now but produces no rows yet. Rows are built one at a time
    /// when the reader is read, through the callbacks set at the end, which index into the
    /// materialized list.
    /// </summary>
    internal static System.Data.IDataReader BuildDataReader<TEntity>(this DbContext context, IEnumerable<TEntity> list, Type type, List<object> cyclingEntities, bool insertToTable = false, bool keepGraph = false)
    {
        Type elementType = type;

        if (elementType == null)
        {
            throw new Exception("Type cannot be null");
        }

        // Materialize list to avoid recalculate each time the list
        List<TEntity> realList = EntityBufferHelper.ToList(list, 0);

        // Passing typeof(object) means the first item decides the type. For example, a
        // List<object> whose first item is an Order proxy gives the proxy type, which
        // GetObjectType below maps to Order. An empty list returns an empty wrapper before the
        // model is touched, so no lookup error can occur.
        if (elementType == typeof (object))
        {
            if (realList.Count == 0)
            {
                return new BulkSourceWrapper();
            }

            elementType = realList[0].GetType();
        }

        // In case type is not ObjectType
        elementType = ObjectContext.GetObjectType(elementType);
        // The lookup compares only the simple CLR name with the conceptual type name, so
        // namespaces play no part in the match.
        SchemaEntityType conceptualEntityType = context.GetCachedModel().ConceptualModel.EntityTypes.Find(x => x.Name == elementType.Name);

        if (conceptualEntityType == null)
        {
            throw new Exception(String.Format("Conceptual entity type not found: {0}.", elementType.Name));
        }

        // A TPC type with no base type is refused here. BuildDataSet with includeInheritance
        // instead splits the list into one table per concrete type.
        if (conceptualEntityType.IsTPC && conceptualEntityType.BaseType == null)
        {
            throw new Exception("TPC base type is invalid for method \"ToDataTable\", use method \"ToDataSet\" and include inheritance instead.");
        }

        // The predicate compares the object type of each item with elementType, so a list that
        // holds other derived types is refused.
        if (conceptualEntityType.IsTPH && realList.Any(x => ObjectContext.GetObjectType(x.GetType()) != elementType))
        {
            throw new Exception(String.Format("All TPH entity must be from the same type: {0}", elementType.Name));
        }

        // Create DataReader
        var reader = new BulkSourceWrapper(realList.Count);

        RowBuilder.AddAccessorColumns(reader, conceptualEntityType, insertToTable);

        // The keepGraph column is added after the accessor columns, so it is the last column, and
        // CollectSpatialColumns below sees it as well.
        if (keepGraph)
        {
            reader.ColumnList.Add(new DataColumn2("dralavel_entity", typeof (object)));
        }

        // This must run after every column has been added, so that the spatial list covers the
        // final column set.
        CollectSpatialColumns(reader);

        // The callbacks capture context and realList, so both must stay usable until the reader is
        // fully consumed. OnDataRead builds the row at the reader's current index.
        reader.OnDataRead = source => RowBuilder.BuildRow<TEntity>(context, realList, source, conceptualEntityType, source.CurrentIndex, cyclingEntities, insertToTable);
        // Writes a value back into the entity at that row index through the column's accessor.
        // OnValueRead returns the entity object itself.
        reader.OnSetValue = (row, column, value) => reader.GetAccessor(column).SetValue(realList[row], value);
        reader.OnValueRead = row => realList[row];

        return reader;
    }

    /// <summary>
    /// Same as BuildDataReader, but the type is given by name. The name is used exactly as passed,
    /// without GetObjectType.
    /// </summary>
    internal static System.Data.IDataReader BuildDataReaderByName<TEntity>(this DbContext context, IEnumerable<TEntity> list, string type, List<object> cyclingEntities, bool insertToTable = false, bool keepGraph = false)
    {
        string elementTypeName = type;

        if (elementTypeName == null)
        {
            throw new Exception("Type cannot be null");
        }

        // Materialize list to avoid recalculate each time the list
        List<TEntity> realList = EntityBufferHelper.ToList(list, 0);

        // The literal "Object" (typeof(object).Name) selects the first item's type. For example,
        // if that item is a Customer proxy, its object type name "Customer" is used.
        if (elementTypeName == typeof (object).Name)
        {
            if (realList.Count == 0)
            {
                return new BulkSourceWrapper();
            }

            Type firstType = realList[0].GetType();
            elementTypeName = ObjectContext.GetObjectType(firstType).Name;
        }

        SchemaEntityType conceptualEntityType = context.GetCachedModel().ConceptualModel.EntityTypes.Find(x => x.Name == elementTypeName);

        if (conceptualEntityType == null)
        {
            throw new Exception(String.Format("Conceptual entity type not found: {0}.", elementTypeName));
        }

        if (conceptualEntityType.IsTPC && conceptualEntityType.BaseType == null)
        {
            throw new Exception("TPC base type is invalid for method \"ToDataTable\", use method \"ToDataSet\" and include inheritance instead.");
        }

        // Create DataReader
        var reader = new BulkSourceWrapper(realList.Count);

        RowBuilder.AddAccessorColumns(reader, conceptualEntityType, insertToTable);

        if (keepGraph)
        {
            reader.ColumnList.Add(new DataColumn2("dralavel_entity", typeof (object)));
        }

        CollectSpatialColumns(reader);

        reader.OnDataRead = source => RowBuilder.BuildRow<TEntity>(context, realList, source, conceptualEntityType, source.CurrentIndex, cyclingEntities, insertToTable);
        reader.OnSetValue = (row, column, value) => reader.GetAccessor(column).SetValue(realList[row], value);
        reader.OnValueRead = row => realList[row];

        return reader;
    }

    /// <summary>
    /// Spatial columns are found by the exact type names DbGeometry and DbGeography. It throws only
    /// when at least one is present and SQL types are not ready. Otherwise the list, which may be
    /// empty, is stored on the reader.
    /// </summary>
    internal static void CollectSpatialColumns(BulkSourceWrapper reader)
    {
        var spatialColumns = new List<DataColumn2>();

        foreach (DataColumn2 column in reader.ColumnList)
        {
            if (column.DataType.Name == "DbGeometry" || column.DataType.Name == "DbGeography")
            {
                spatialColumns.Add(column);
            }
        }

        if (spatialColumns.Count > 0 && !EntityFrameworkManager.SqlTypesReady)
        {
            throw new Exception("SqlTypeAssembly could not be resolved. Please report us error to help us to fix this issue (sales@vendor.example).");
        }

        reader.SpatialColumns = spatialColumns;
    }

    public static DataSet ToDataSet<TEntity>(this DbContext context, IEnumerable<TEntity> list)
    {
        return DbContextDataExtensions.BuildDataSet(context, list, typeof (TEntity), false);
    }

    public static DataSet ToDataSet<TEntity>(this DbContext context, IEnumerable<TEntity> list, bool includeInheritance)
    {
        return DbContextDataExtensions.BuildDataSet(context, list, typeof (TEntity), includeInheritance);
    }

    /// <summary>
    /// Without includeInheritance, the result is a single table from ToDataTable, and an empty
    /// DataSet is never returned on that path.
    /// </summary>
    public static DataSet BuildDataSet<TEntity>(this DbContext context, IEnumerable<TEntity> list, Type type, bool includeInheritance)
    {
        Type elementType = type;
        DataSet dataSet = new DataSet();

        if (!includeInheritance)
        {
            dataSet.Tables.Add(context.ToDataTable(list, elementType, false, false));
            return dataSet;
        }

        List<TEntity> realList = EntityBufferHelper.ToList(list, 0);

        // With inheritance and an empty list of type object, the DataSet is returned with no
        // tables.
        if (elementType == typeof (object))
        {
            if (realList.Count == 0)
            {
                return dataSet;
            }

            elementType = realList[0].GetType();
        }

        // In case type is not ObjectType
        elementType = ObjectContext.GetObjectType(elementType);

        SchemaEntityType conceptualEntityType = context.GetCachedModel().ConceptualModel.EntityTypes.Find(x => x.Name == elementType.Name);

        if (conceptualEntityType.IsTPC || conceptualEntityType.IsTPH || conceptualEntityType.IsTPT)
        {
            // Gets the distinct concrete types in the list. For example, a TPH Animal list holding
            // Dog, Cat, Dog gives two types: a Dog table with 2 rows and a Cat table with 1 row.
            List<Type> types = realList.Select(item => ObjectContext.GetObjectType(item.GetType())).Distinct().ToList();

            foreach (var relatedType in types)
            {
                var relatedTypeInternal = relatedType;
                // Each subset holds one object type, so the same-type TPH check in BuildDataTable
                // passes for it. The Where is evaluated inside BuildDataTable, which materializes
                // it right away.
                dataSet.Tables.Add(context.ToDataTable(realList.Where(item => ObjectContext.GetObjectType(item.GetType()) == relatedTypeInternal), relatedType, false, false));
            }

            // For TPT, the base table is built from the CLR base of the first type found and holds
            // the whole list. With an empty list, types is empty and no base table is added.
            if (conceptualEntityType.IsTPT && types.Count > 0)
            {
                if (types[0].BaseType != null)
                {
                    dataSet.Tables.Add(context.ToDataTable(realList, types[0].BaseType, false, false));
                }
            }
        }
        else
        {
            dataSet.Tables.Add(context.ToDataTable(realList, elementType, false, false));
        }

        return dataSet;
    }

    public static DataTable ToDataTable<TEntity>(this DbContext context, IEnumerable<TEntity> list)
    {
        return DbContextDataExtensions.BuildDataTable<TEntity>(context, list, typeof (TEntity), null, false, false);
    }

    public static DataTable ToDataTable<TEntity>(this DbContext context, IEnumerable<TEntity> list, Type type, bool insertToTable = false, bool keepGraph = false)
    {
        return DbContextDataExtensions.BuildDataTable<TEntity>(context, list, type, null, insertToTable, keepGraph);
    }

    public static DataTable ToDataTable<TEntity>(this DbContext context, IEnumerable<TEntity> list, string type, bool insertToTable = false, bool keepGraph = false)
    {
        return DbContextDataExtensions.BuildDataTableByName<TEntity>(context, list, type, null, insertToTable, keepGraph);
    }

    internal static DataTable ToDataTableWithMembers<TEntity>(this DbContext context, IEnumerable<TEntity> list, List<object> cyclingEntities, bool insertToTable = false)
    {
        return DbContextDataExtensions.BuildDataTable<TEntity>(context, list, typeof (TEntity), cyclingEntities, insertToTable, false);
    }

    /// <summary>
    /// Unlike the reader builders, this fills every row immediately. An empty list with
    /// typeof(object) returns a DataTable with no name and no columns.
    /// </summary>
    internal static DataTable BuildDataTable<TEntity>(this DbContext context, IEnumerable<TEntity> list, Type type, List<object> cyclingEntities, bool insertToTable = false, bool keepGraph = false)
    {
        Type elementType = type;

        if (elementType == null)
        {
            throw new Exception("Type cannot be null");
        }

        List<TEntity> realList = EntityBufferHelper.ToList(list, 0);

        if (elementType == typeof (object))
        {
            if (realList.Count == 0)
            {
                return new DataTable();
            }

            elementType = realList[0].GetType();
        }

        // In case type is not ObjectType
        elementType = ObjectContext.GetObjectType(elementType);

        SchemaEntityType conceptualEntityType = context.GetCachedModel().ConceptualModel.EntityTypes.Find(x => x.Name == elementType.Name);

        if (conceptualEntityType == null)
        {
            throw new Exception(String.Format("Conceptual entity type not found: {0}.", elementType.Name));
        }

        if (conceptualEntityType.IsTPC && conceptualEntityType.BaseType == null)
        {
            throw new Exception("TPC base type is invalid for method \"ToDataTable\", use method \"ToDataSet\" and include inheritance instead.");
        }

        // Every item's object type must equal elementType. For example, mixing Dog and Cat in a
        // list typed Dog throws.
        if (conceptualEntityType.IsTPH && realList.Any(x => ObjectContext.GetObjectType(x.GetType()) != elementType))
        {
            throw new Exception(String.Format("All TPH entity must be from the same type: {0}", elementType.Name));
        }

        // Create DataTable Structure
        var table = new DataTable();
        // The table takes the conceptual type name, which matches the CLR name because the lookup
        // above was done by name.
        table.TableName = conceptualEntityType.Name;

        EntityDataTableBuilder.AddScalarColumns(table, conceptualEntityType, insertToTable);

        if (keepGraph)
        {
            table.Columns.Add("dralavel_entity", typeof (object));
        }

        // Rows must be filled before ConvertSpatialColumns, because that step reads the values
        // already stored in each row.
        EntityDataTableBuilder.FillRows<TEntity>(context, realList, table, conceptualEntityType, cyclingEntities, insertToTable);

        ConvertSpatialColumns(table);

        return table;
    }

    /// <summary>
    /// Same as BuildDataTable, but resolves the entity type from the given name. The name "Object"
    /// selects the first item's object type.
    /// </summary>
    internal static DataTable BuildDataTableByName<TEntity>(this DbContext context, IEnumerable<TEntity> list, string type, List<object> cyclingEntities, bool insertToTable = false, bool keepGraph = false)
    {
        string elementTypeName = type;

        if (elementTypeName == null)
        {
            throw new Exception("Type cannot be null");
        }

        List<TEntity> realList = EntityBufferHelper.ToList(list, 0);

        if (elementTypeName == typeof (object).Name)
        {
            if (realList.Count == 0)
            {
                return new DataTable();
            }

            Type firstType = realList[0].GetType();
            elementTypeName = ObjectContext.GetObjectType(firstType).Name;
        }

        SchemaEntityType conceptualEntityType = context.GetCachedModel().ConceptualModel.EntityTypes.Find(x => x.Name == elementTypeName);

        if (conceptualEntityType == null)
        {
            throw new Exception(String.Format("Conceptual entity type not found: {0}.", elementTypeName));
        }

        if (conceptualEntityType.IsTPC && conceptualEntityType.BaseType == null)
        {
            throw new Exception("TPC base type is invalid for method \"ToDataTable\", use method \"ToDataSet\" and include inheritance instead.");
        }

        // Create DataTable Structure
        var table = new DataTable();
        table.TableName = conceptualEntityType.Name;

        EntityDataTableBuilder.AddScalarColumns(table, conceptualEntityType, insertToTable);

        if (keepGraph)
        {
            table.Columns.Add("dralavel_entity", typeof (object));
        }

        EntityDataTableBuilder.FillRows<TEntity>(context, realList, table, conceptualEntityType, cyclingEntities, insertToTable);

        ConvertSpatialColumns(table);

        return table;
    }

    /// <summary>
    /// Replaces each DbGeometry/DbGeography column with an object column holding the converted SQL
    /// type values, and keeps DBNull as DBNull. The replacement is added at the end, so the column
    /// moves. For example, Id, Location, Name becomes Id, Name, Location.
    /// </summary>
    internal static void ConvertSpatialColumns(DataTable table)
    {
        var spatialColumns = new List<DataColumn>();

        foreach (DataColumn column in table.Columns)
        {
            if (column.DataType.Name == "DbGeometry" || column.DataType.Name == "DbGeography")
            {
                spatialColumns.Add(column);
            }
        }

        if (spatialColumns.Count > 0)
        {
            if (!EntityFrameworkManager.SqlTypesReady)
            {
                throw new Exception("SqlTypeAssembly could not be resolved. Please report us error to help us to fix this issue (sales@vendor.example).");
            }

            // The loop runs over the separate spatialColumns list, not table.Columns, because
            // columns are added and removed inside it.
            foreach (DataColumn column in spatialColumns)
            {
                DataColumn workingColumn = table.Columns.Add("DRALAVELWorking_" + column.ColumnName, typeof (object));

                foreach (DataRow row in table.Rows)
                {
                    object value = row[column];
                    object convertedValue;

                    if (value != DBNull.Value)
                    {
                        if (column.DataType.Name == "DbGeometry")
                        {
                            convertedValue = EntityFrameworkManager.GeometryToSqlTypesConverter.Invoke((DbGeometry) value);
                        }
                        else
                        {
                            convertedValue = EntityFrameworkManager.GeographyToSqlTypesConverter.Invoke((DbGeography) value);
                        }
                    }
                    else
                    {
                        convertedValue = DBNull.Value;
                    }

                    row[workingColumn] = convertedValue;
                }

                // The original column must be removed before the rename, because a
                // DataColumnCollection does not allow two columns with the same name.
                table.Columns.Remove(column);
                workingColumn.ColumnName = column.ColumnName;
            }
        }
    }

    /// <summary>
    /// Accepts only ObjectQuery or DbQuery. For DbQuery, the non-public InternalQuery and
    /// ObjectQuery properties (the latter public on an internal type) are read through reflection, so any missing step throws the same
    /// message.
    /// </summary>
    public static System.Data.Entity.DbContext GetDbContext<TEntity>(this IQueryable<TEntity> query) where TEntity : class
    {
        if (!(query is System.Data.Entity.Core.Objects.ObjectQuery<TEntity>))
        {
            // For a DbQuery, it gets the underlying ObjectQuery through reflection and then uses
            // the ObjectQuery path.
            if (query is System.Data.Entity.Infrastructure.DbQuery<TEntity>)
            {
                System.Data.Entity.Infrastructure.DbQuery<TEntity> dbQuery = query as System.Data.Entity.Infrastructure.DbQuery<TEntity>;

                if (dbQuery == null)
                {
                    throw new Exception("Could not find the context from the IQueryable expression. Are you sure this is coming from an Entity Framework Context?");
                }

                PropertyInfo internalQueryProperty = dbQuery.GetType().GetProperty("InternalQuery", BindingFlags.NonPublic | BindingFlags.Instance);

                if (internalQueryProperty == null)
                {
                    throw new Exception("Could not find the context from the IQueryable expression. Are you sure this is coming from an Entity Framework Context?");
                }

                object internalQuery = internalQueryProperty.GetValue(dbQuery, null);

                PropertyInfo objectQueryProperty = internalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Public | BindingFlags.Instance);

                if (objectQueryProperty == null)
                {
                    throw new Exception("Could not find the context from the IQueryable expression. Are you sure this is coming from an Entity Framework Context?");
                }

                System.Data.Entity.Core.Objects.ObjectQuery<TEntity> objectQuery = objectQueryProperty.GetValue(internalQuery, null) as System.Data.Entity.Core.Objects.ObjectQuery<TEntity>;

                if (objectQuery == null)
                {
                    throw new Exception("Could not find the context from the IQueryable expression. Are you sure this is coming from an Entity Framework Context?");
                }

                // Returns whatever GetOwningDbContext finds, and that may be null when the
                // interception context holds no DbContext.
                return objectQuery.Context.GetOwningDbContext();
            }

            // Any IQueryable that is neither an ObjectQuery nor a DbQuery, such as one from
            // AsQueryable over a list, ends here.
            throw new Exception("Could not find the context from the IQueryable expression. Are you sure this is coming from an Entity Framework Context?");
        }

        System.Data.Entity.Core.Objects.ObjectQuery<TEntity> objectQuery2 = query as System.Data.Entity.Core.Objects.ObjectQuery<TEntity>;

        if (objectQuery2 == null)
        {
            throw new Exception("Could not find the context from the IQueryable expression. Are you sure this is coming from an Entity Framework Context?");
        }

        return objectQuery2.Context.GetOwningDbContext();
    }

    /// <summary>
    /// Reads the InterceptionContext property, public or not, by reflection. It returns null when
    /// the value is not a DbInterceptionContext, and otherwise the first registered DbContext or
    /// null if there is none.
    /// </summary>
    public static System.Data.Entity.DbContext GetOwningDbContext(this System.Data.Entity.Core.Objects.ObjectContext context)
    {
        var interceptionContext = context.GetType()
            .GetProperty("InterceptionContext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .GetValue(context, null) as System.Data.Entity.Infrastructure.Interception.DbInterceptionContext;

        if (interceptionContext == null)
        {
            return null;
        }

        return interceptionContext.DbContexts.FirstOrDefault();
    }

    /// <summary>
    /// Does the same lookup as GetOwningDbContext, but also treats a null DbContexts collection as
    /// not found. It reports success only when a non-null DbContext was obtained.
    /// </summary>
    internal static bool TryGetDbContext(this System.Data.Entity.Core.Objects.ObjectContext context, out System.Data.Entity.DbContext dbContext)
    {
        dbContext = null;

        var interceptionContext = context.GetType()
            .GetProperty("InterceptionContext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .GetValue(context, null) as System.Data.Entity.Infrastructure.Interception.DbInterceptionContext;

        if (interceptionContext == null || interceptionContext.DbContexts == null)
        {
            return false;
        }

        dbContext = interceptionContext.DbContexts.FirstOrDefault();
        return dbContext != null;
    }
}
