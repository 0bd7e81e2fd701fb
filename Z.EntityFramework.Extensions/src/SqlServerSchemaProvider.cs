/*
 * Reads SQL Server table metadata for a bulk operation, turns it into cached table descriptions,
 * and passes the building and running of actions to a runner and an executor held in fields.
 * ResolveTables first puts each name in bracketed form and can skip names already in the shared
 * table cache. It then queries the catalog views in one batch for the server version, the trigger
 * flags and the column rows. Names the catalog does not match get a second try: the table is
 * copied into a temporary table and its columns are read from tempdb. If the catalog query fails
 * with SQL error 229, the connection string is added to a shared restricted list, and resolution
 * for that connection string then reads empty SELECT TOP 0 result sets with key info instead.
 * Every command runs through ExecuteReaderWithRetry, and each resolved table is indexed by column
 * name and cached under a key made from the provider type, server, database and normalized name.
 */
using System.Data;
using System.Linq;
using System.Text;
using Z.BulkOperations;
using Z.BulkOperations.Internal;

internal class SqlServerSchemaProvider : BulkOperationProviderBase
{
    /// <summary>
    /// Runs the command and returns the open reader, logging the start and the completion when
    /// Logger or UseLogDump is set. retryCount is the number of attempts already made; it is passed
    /// on so the recursion stops at the operation's RetryCount. Exceptions that are not
    /// SqlException pass through without being logged.
    /// </summary>
    public System.Data.Common.DbDataReader ExecuteReaderWithRetry(System.Data.Common.DbCommand command, System.Data.CommandBehavior behavior, Z.BulkOperations.BulkOperation operation, int retryCount = 0)
    {
        {
            try
            {
                if (operation.Logger != null || operation.UseLogDump)
                    operation.LogCommandStart(command);
                var reader = command.ExecuteReader(behavior);
                if (operation.Logger != null || operation.UseLogDump)
                    operation.LogCommandCompleted(command, "SqlDataReader");
                return reader;
            }
            catch (System.Data.SqlClient.SqlException sqlex)
            {
                // A transient error goes to WithRetry with a callback that calls this method again
                // with the higher count. Each further failure therefore comes back here, and
                // either retries again or uses up the budget inside WithRetry.
                if (TransientErrorDetector.IsTransient(sqlex))
                {
                    return SqlServerSchemaProvider.WithRetry(operation, retryCount, sqlex, (retry) => ExecuteReaderWithRetry(command, behavior, operation, retry));
                }


                // Non-transient errors are logged and then rethrown by the bare throw, which keeps
                // their original stack trace.
                if (operation.Logger != null || operation.UseLogDump)
                    operation.LogException(sqlex);

                throw;
            }
        }
    }
    /// <summary>
    /// The while body runs at most once because it returns from inside; the repeats come from the
    /// action calling ExecuteReaderWithRetry again. With RetryCount 3 the command runs with counts
    /// 0, 1, 2 and 3, four runs in all. A fourth transient failure arrives here with retryCount 3,
    /// skips the loop and throws the wrapper. With RetryCount 0 there is no retry at all.
    /// </summary>
    public static T WithRetry<T>(Z.BulkOperations.BulkOperation operation, int retryCount, System.Data.SqlClient.SqlException exception, System.Func<int, T> action)
    {
        {
            var retry = retryCount;
            while (retry < operation.RetryCount)
            {
                // A zero RetryInterval retries at once without sleeping, but the retry is still
                // logged.
                if (operation.RetryInterval != default(System.TimeSpan))
                {
                    if (operation.Logger != null || operation.UseLogDump)
                    {
                        operation.LogRetry(exception, operation.RetryInterval);
                    }

                    // Blocks the calling thread for the whole interval.
                    System.Threading.Thread.Sleep(operation.RetryInterval);
                }
                else if (operation.Logger != null || operation.UseLogDump)
                {
                    operation.LogRetry(exception, operation.RetryInterval);
                }

                retry++;

                return action(retry);
            }

            // The last transient SqlException becomes the inner exception, so its number and
            // message stay readable.
            var x = new System.Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", operation.RetryCount), exception);

            if (operation.Logger != null || operation.UseLogDump)
                operation.LogException(x);

            throw x;
        }
    }
    /// <summary>
    /// Brackets the whole name as one identifier, so "dbo.Orders" becomes "[dbo.Orders]" and not a
    /// schema-qualified pair; GetDropTableSql splits on the dot instead.
    /// </summary>
    internal override string QualifyTableName(string tableName)
    {
        {
            return '[' + EscapeIdentifier(tableName) + ']';
        }
    }
    internal static string QuoteIdentifier(string name)
    {
        return '[' + EscapeIdentifier(name) + ']';
    }
    /// <summary>
    /// Doubles each closing bracket so it stays literal inside a bracketed identifier: "My]Table"
    /// becomes "My]]Table". A null name returns null.
    /// </summary>
    private static string EscapeIdentifier(string name)
    {
        return name == null ? null : name.Replace("]", "]]");
    }
    /// <summary>
    /// Normalizes a table name into the bracketed form that this class uses as dictionary key,
    /// query parameter and cache key. A name that already starts with "[" counts as quoted and
    /// comes back unchanged; otherwise "dbo.Orders" gives "[dbo].[Orders]" and "Orders" gives
    /// "[Orders]".
    /// </summary>
    internal override string GetDropTableSql(string tableName)
    {
        {
            if (CoreExtensions.StartsWith_InvariantCulture_Core(tableName, "["))
                return tableName;


            if (tableName.Contains("."))
            {
                // Only the first two dot-separated parts are used.
                string schemaName = tableName.Split('.')[0];
                string name = tableName.Split('.')[1];
                return '[' + EscapeIdentifier(schemaName) + ']' + '.' + '[' + EscapeIdentifier(name) + ']';
            }

            return '[' + EscapeIdentifier(tableName) + ']';
        }
    }
    /// <summary>
    /// Resolves the given names and returns the first entry of the result dictionary, so a call
    /// with one name returns that table and extra names are only cached. Returns null when every
    /// name was filtered out as already cached. Throws with the list of missing names when any name
    /// cannot be resolved.
    /// </summary>
    internal Z.BulkOperations.Internal.InformationSchema.Table ResolveTables(bool skipCached, params string[] tableNames)
    {
        {
            // Normalizing first makes the cache lookups, the query parameters and the names the
            // server echoes back as dictionary keys all use the same text.
            tableNames = tableNames.Select(this.GetDropTableSql).ToArray();

            if (skipCached)
                tableNames = tableNames.Where(x => !Z.BulkOperations.InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(x))).ToArray();

            if (tableNames.Length == 0)
                return null;

            var tables = new System.Collections.Generic.Dictionary<string, Z.BulkOperations.Internal.InformationSchema.Table>();

            string version = null;

            using (RetryingConnectionOpener connection = new RetryingConnectionOpener(Operation))
            {
                // A connection string recorded after an earlier error 229 skips the catalog query
                // and goes straight to the schema-table path.
                if (Z.BulkOperations.BulkOperationManager.RestrictedConnectionStrings.Contains(connection.Connection.ConnectionString))
                {
                    // GetTableSchemas names its tables by their position in tableNames, so the
                    // keys are the normalized names passed in here.
                    tables = GetTableSchemas(connection, tableNames).ToDictionary(x => x.Name);

                    if (tables.Count != tableNames.Length)
                    {
                        var missingTables = string.Join(", ", tableNames.Where(x => !tables.ContainsKey(x)));

                        throw new System.Exception(string.Format("One or more table could not be found in the database: {0}", missingTables));
                    }
                }
                else
                {
                    try
                    {
                        using (
                            var command =
                                connection.Connection.CreateCommand())
                        {
                            // The command uses the operation's transaction, which may be null.
                            command.Transaction = Operation.Transaction;

                            // A TimeOutSeconds of zero or less keeps the provider's default
                            // command timeout.
                            if (Operation.TimeOutSeconds > 0)
                                command.CommandTimeout = Operation.TimeOutSeconds;

                            // BuildTableInfoQuery adds parameters to the command while it builds
                            // the text, so it must get this same command object.
                            command.CommandText = BuildTableInfoQuery(command, tableNames);
                            using (
                                var reader =
                                    this.ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation))
                            {
                                // First result set: a single row holding @@VERSION, which is
                                // stored on each table as ProductVersion.
                                reader.Read();
                                version = reader.GetString(0);

                                // Second result set: one row per name that matched a table in
                                // sys.tables, either directly or through a synonym in the same
                                // server and database; names with no match give no row.
                                reader.NextResult();

                                while (reader.Read())
                                {
                                    var table = new Z.BulkOperations.Internal.InformationSchema.Table
                                    {
                                        Name = reader.GetString(0),
                                        ProductVersion = version
                                    };

                                    // Each trigger column holds 1 when an enabled trigger of that
                                    // kind exists and NULL otherwise, so DBNull maps to false.
                                    var value = reader.GetValue(1);
                                    table.HasInsertTrigger = value != System.DBNull.Value && System.Convert.ToBoolean(value);

                                    value = reader.GetValue(2);
                                    table.HasUpdateTrigger = value != System.DBNull.Value && System.Convert.ToBoolean(value);

                                    value = reader.GetValue(3);
                                    table.HasDeleteTrigger = value != System.DBNull.Value && System.Convert.ToBoolean(value);

                                    tables.Add(table.Name, table);
                                }

                                // Third result set: column rows ordered by table name and then
                                // column id, so Columns keeps each table's column order.
                                reader.NextResult();

                                while (reader.Read())
                                {
                                    var tableName = reader.GetString(0);
                                    // Column rows come from the same joins as the table rows, so
                                    // the indexer finds an entry added in the loop above.
                                    var existingTable = tables[tableName];

                                    // IsDisabled takes the IsSynonym result column, which is 1
                                    // when the name resolved through a synonym.
                                    existingTable.IsDisabled = reader.GetInt32(11) == 1;

                                    this.ReadColumnInfo(existingTable, reader);
                                }
                            }
                        }

                        // Names the catalog query did not match, such as a #temporary table that
                        // is not in the current database's sys.tables, get a second attempt
                        // through tempdb.
                        if (tables.Count != tableNames.Length)
                        {
                            if (version != null )
                            {
                                var unresolvedTables = tableNames.Where(x => !tables.ContainsKey(x)).ToArray();
                                // The full version string is kept only when it contains " Azure ";
                                // otherwise the tables loaded this way get the plain text "SQL
                                // Server" as ProductVersion.
                                this.LoadTempTables(!version.Contains(" Azure ") ? "SQL Server" : version, tables, unresolvedTables);
                            }

                            // Checked again after the temp-table attempt; any names still absent
                            // make the call fail with their list.
                            if (tables.Count != tableNames.Length)
                            {
                                var absentTables = string.Join(", ", tableNames.Where(x => !tables.ContainsKey(x)));
                                throw new System.Exception(string.Format("One or more table could not be found in the database: {0}", absentTables));
                            }
                        }
                    }
                    catch (System.Data.SqlClient.SqlException sqlException)
                    {
                        // Any SQL error other than number 229 propagates. For 229 the connection
                        // string goes into the shared restricted list, so later calls skip the
                        // catalog query.
                        if (sqlException.Number != 229)
                            throw;

                        Z.BulkOperations.BulkOperationManager.RestrictedConnectionStrings.Add(connection.Connection.ConnectionString);
                        tables = this.GetTableSchemas(connection, tableNames).ToDictionary(x => x.Name);
                        if (tables.Count != tableNames.Length)
                        {
                            var notFoundTables = string.Join(", ", tableNames.Where(x => !tables.ContainsKey(x)));
                            throw new System.Exception(string.Format("One or more table could not be found in the database: {0}", notFoundTables));
                        }
                    }
                }
            }

            // ForceTriggerResolution overrides what the catalog reported and marks every resolved
            // table as having insert, update and delete triggers.
            if (Z.BulkOperations.BulkOperationManager.ForceTriggerResolution)
            {
                foreach (var table in tables.Values)
                {
                    table.HasDeleteTrigger = true;
                    table.HasInsertTrigger = true;
                    table.HasUpdateTrigger = true;
                }
            }

            // Builds the name indexes for each table and publishes it to the shared cache; earlier
            // entries under the same key are replaced by these new objects.
            foreach (var pair in tables)
            {
                foreach (var column in pair.Value.Columns)
                {
                    // ColumnsByName.Add throws if a column name occurs twice in Columns.
                    pair.Value.ColumnsByName.Add(column.Name, column);

                    // A name already present in ColumnsByNameIgnoreCase is not added again but
                    // goes into ColumnNameSet, which so collects the names that collide under that
                    // dictionary's comparer.
                    if (pair.Value.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                    {
                        pair.Value.ColumnNameSet.Add(column.Name);
                    }
                    else
                    {
                        pair.Value.ColumnsByNameIgnoreCase.Add(column.Name, column);
                    }
                }

                var key = BuildCacheKey(pair.Value.Name);

                // AddOrUpdate stores the new table whether or not the key exists; the update
                // callback ignores the old value.
                Z.BulkOperations.InformationSchemaManager.TableCache.AddOrUpdate(key, pair.Value, (k, v) => pair.Value);
            }

            // Cannot be empty here, because the count checks above make tables.Count equal the
            // non-zero number of names.
            return tables.First().Value;
        }
    }
    /// <summary>
    /// Reads one row of the column query and appends a ColumnInfo to the table; the reader must
    /// already be on that row. The row layout is shared with BuildTempTableQuery: 0 table name, 1
    /// column name, 2 column id, 3 precision, 4 scale, 5 max_length, 6 collation, 7 is_identity, 8
    /// primary-key flag, 9 system_type_id, 10 lowercased type name, 11 synonym flag, 12
    /// is_user_defined, 13 type schema name.
    /// </summary>
    internal void ReadColumnInfo(Z.BulkOperations.Internal.InformationSchema.Table table, System.Data.Common.DbDataReader reader)
    {
        {
            var column = new ColumnInfo();

            table.Columns.Add(column);

            column.Name = reader.GetString(1);

            // TypeName holds the bracketed column name, not the SQL type; the SQL type text goes
            // into Schema below.
            column.TypeName = "[" + column.Name + "]";

            // Precision takes column_id from result column 2.
            column.Precision = reader.GetInt32(2);

            var precision = System.Convert.ToInt32(reader.GetValue(3));
            var scale = System.Convert.ToInt32(reader.GetValue(4));
            // The fields are filled by position: MaxLength gets the numeric precision, Position
            // the numeric scale, and Scale the byte length from max_length, which is -1 for max
            // types.
            column.MaxLength = precision;
            column.Position = scale;

            int maxLength = System.Convert.ToInt32(reader.GetValue(5));

            column.Scale = maxLength;

            var collationValue = reader.GetValue(6);
            // A NULL collation, as on non-character types, becomes the empty string, which the
            // string branches below test for.
            string collation = collationValue != System.DBNull.Value ? System.Convert.ToString(collationValue) : "";
            // IsNullable takes the is_identity flag, and IsIdentity is true when the primary-key
            // flag prints as "1". At the end these two choose table.Identity and fill
            // PrimaryKeyColumns.
            column.IsNullable = reader.GetBoolean(7);
            column.IsIdentity = reader.GetValue(8).ToString() == "1";

            var systemTypeId = System.Convert.ToInt32(reader.GetByte(9));
            // DefaultValue holds the SqlDbType mapped from system_type_id, which is why it is cast
            // to SqlDbType below.
            column.DefaultValue = SqlTypeMapper.FromSystemTypeId(systemTypeId);

            string typeName = reader.GetString(10);
            string schemaName = reader.GetString(13);
            // For UDT columns, Collation carries the type name, with geometry and geography mapped
            // to fixed names.
            if ((System.Data.SqlDbType)column.DefaultValue == System.Data.SqlDbType.Udt)
            {
                if (typeName.Contains("geometry"))
                    column.Collation = "sqlgeometry";
                else if (typeName.Contains("geography"))
                    column.Collation = "sqlgeography";
                else
                    column.Collation = typeName;
            }

            if (reader.GetBoolean(12))
            {
                table.HasUserDefinedType = true;
            }

            // Builds the column definition text in Schema. For these types max_length equals the
            // declared length, so varchar(50) gives "varchar(50) NULL" and -1 gives the (max)
            // form.
            if (typeName == "varchar" || typeName == "char" || typeName == "varbinary" || typeName == "binary")
            {
                if (collation != "")
                {
                    if (maxLength == -1)
                        column.Schema = typeName + " (max)  COLLATE " + collation + " NULL";
                    else
                        column.Schema = typeName + "(" + maxLength + ") COLLATE " + collation + " NULL";
                }
                else
                {
                    if (maxLength == -1)
                        column.Schema = typeName + "(max) NULL";
                    else
                        column.Schema = typeName + "(" + maxLength + ") NULL";
                }
            }
            else if (typeName == "nvarchar" || typeName == "nchar")
            {
                // nvarchar and nchar count two bytes per character in max_length, so the value is
                // halved: nvarchar(50) reports 100 and gives "nvarchar(50) NULL". When there is a
                // collation, Scale is also set to the halved value.
                if (collation != "")
                {
                    if (maxLength == -1)
                        column.Schema = typeName + " (max)  COLLATE " + collation + " NULL";
                    else
                    {
                        column.Schema = typeName + "(" + maxLength / 2 + ") COLLATE " + collation + " NULL";
                        column.Scale = maxLength / 2;
                    }
                }
                else
                {
                    if (maxLength == -1)
                        column.Schema = typeName + "(max) NULL";
                    else
                    {
                        column.Schema = typeName + "(" + maxLength / 2 + ") NULL";
                    }
                }
            }
            else if (typeName == "datetime")
            {
                column.Schema = "datetime NULL";
            }
            else if (typeName == "datetime2" || typeName == "datetimeoffset")
            {
                // For datetime2 and datetimeoffset, sys.columns.scale is the fractional-second
                // precision, so datetime2(7) gives "datetime2(7) NULL".
                column.Schema = typeName + "(" + scale + ") NULL";
            }
            else if (typeName == "decimal" || typeName == "numeric")
            {
                // decimal(18, 2) has precision 18 and scale 2 and gives "decimal(18, 2) NULL".
                column.Schema = typeName + "(" + precision + ", " + scale + ") NULL";
            }
            else if (typeName.Contains("geometry"))
            {
                column.Schema = "geometry NULL";
            }
            else if (typeName.Contains("geography"))
            {
                column.Schema = "geography NULL";
            }
            else if (typeName == "timestamp")
            {
                // timestamp values are 8 bytes, so the definition uses varbinary(8).
                column.Schema = "varbinary(8) NULL";
            }
            else
            {
                // All other types are written with their type schema, so int becomes "[sys].[int]
                // NULL" and a user type keeps its own schema.
                column.Schema = "[" + schemaName + "].[" + typeName + "] NULL";
            }

            // text, ntext and image get Scale -1, the same value a max type gets from max_length.
            if (typeName == "text" || typeName == "ntext" || typeName == "image")
                column.Scale = -1;

            // When several columns carry the flag, the last one in column order becomes
            // table.Identity.
            if (column.IsNullable)
                table.Identity = column;

            if (column.IsIdentity)
                table.PrimaryKeyColumns.Add(column);
        }
    }
    internal string BuildTableInfoQuery(System.Data.Common.DbCommand command, params string[] tableNames)
    {
        {
            var query =
                @"
/* SELECT server information */
SELECT  @@VERSION

/* SELECT table information */
SELECT  DestinationTable.Name AS DestinationName ,
        ( SELECT    1
          WHERE     EXISTS ( SELECT 1
                             FROM   sys.triggers AS X
                             WHERE  X.parent_id = A.object_id
                                    AND X.is_disabled = 0
                                    AND OBJECTPROPERTY(X.object_id,
                                                       'ExecIsInsertTrigger') = 1 )
        ) AS HasInsertTrigger ,
        ( SELECT    1
          WHERE     EXISTS ( SELECT 1
                             FROM   sys.triggers AS X
                             WHERE  X.parent_id = A.object_id
                                    AND X.is_disabled = 0
                                    AND OBJECTPROPERTY(X.object_id,
                                                       'ExecIsUpdateTrigger') = 1 )
        ) AS HasUpdateTrigger ,
        ( SELECT    1
          WHERE     EXISTS ( SELECT 1
                             FROM   sys.triggers AS X
                             WHERE  X.parent_id = A.object_id
                                    AND X.is_disabled = 0
                                    AND OBJECTPROPERTY(X.object_id,
                                                       'ExecIsDeleteTrigger') = 1 )
        ) AS HasDeleteTrigger
FROM    (@(Model.SelectDestination)) AS DestinationTable  
        LEFT JOIN sys.synonyms  AS B ON B.object_id = OBJECT_ID(DestinationTable.Name)
										AND COALESCE(PARSENAME(base_object_name,4), @@SERVERNAME) = @@SERVERNAME
										AND COALESCE(PARSENAME(base_object_name,3), DB_NAME(DB_ID())) = DB_NAME(DB_ID())
        INNER JOIN sys.tables   AS A ON A.object_id = OBJECT_ID(DestinationTable.Name)
                                        OR A.object_id = OBJECT_ID(B.base_object_name)
ORDER BY DestinationName

/* SELECT column information */
SELECT  DestinationTable.Name AS DestinationName ,
        C.name AS ColumnName ,
        C.column_id AS ColumnOrder ,
        C.precision AS Precision ,
        C.scale AS Scale ,
        C.max_length AS MaxLength ,
        C.collation_name AS Collation ,
        C.Is_Identity AS IsIdentity ,
        ( CASE WHEN EXISTS ( SELECT 1
                             FROM   sys.index_columns AS X
                             WHERE  X.index_id = B.index_id
                                    AND X.object_id = B.object_id
                                    AND X.column_id = C.column_id ) THEN 1
               ELSE 0
          END ) AS IsPrimaryKey ,
        C.system_type_id AS System_Type_Id ,
        LOWER(D.Name) AS TypeName,
        (CASE WHEN E.base_object_name IS NOT NULL THEN 1 ELSE 0 END) AS IsSynonym,
        D.is_user_defined,
        F.name
FROM    (@(Model.SelectDestination)) AS DestinationTable
        LEFT JOIN sys.synonyms  AS E ON E.object_id = OBJECT_ID(DestinationTable.Name)
										AND COALESCE(PARSENAME(base_object_name,4), @@SERVERNAME) = @@SERVERNAME
										AND COALESCE(PARSENAME(base_object_name,3), DB_NAME(DB_ID())) = DB_NAME(DB_ID())
        INNER JOIN sys.tables   AS A ON A.object_id = OBJECT_ID(DestinationTable.Name)
                                        OR A.object_id = OBJECT_ID(E.base_object_name)
        LEFT JOIN sys.indexes   AS B ON B.object_id = A.object_id
                                        AND B.is_primary_key = 1
        INNER JOIN sys.columns  AS C ON C.object_id = A.object_id
        INNER JOIN sys.types    AS D ON D.system_type_id = C.system_type_id
                                     AND D.user_type_id = C.user_type_id
        INNER JOIN sys.schemas AS F ON D.schema_id = F.schema_id
ORDER BY DestinationName ,
        ColumnOrder
";

            var selects = new System.Collections.Generic.List<string>();

            for (int index = 0; index < tableNames.Length; index++)
            {
                var tableName = tableNames[index];
                var parameterName = "@Table_" + index;
                var parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.Value = tableName;
                command.Parameters.Add(parameter);
                selects.Add("SELECT " + parameterName + " AS Name");
            }

            var selectDestination = string.Join(" UNION ALL ", selects);
            // The placeholder appears in both the table query and the column query, and Replace
            // substitutes every occurrence.
            return query.Replace("@(Model.SelectDestination)", selectDestination);
        }
    }
    /// <summary>
    /// Builds a batch that makes an empty copy of each named table with SELECT TOP 0 * INTO and
    /// reads the copy's columns from the tempdb catalogs, in the row layout ReadColumnInfo expects.
    /// It then drops every copy.
    /// </summary>
    internal string BuildTempTableQuery(System.Data.Common.DbCommand command, params string[] tableNames)
    {
        {
            var query =
                @"
/* CREATE TEMPORARY TABLE */
@(Model.CreateTemporaryTable)

/* SELECT column information */
SELECT  DestinationTable.Name AS DestinationName ,
        C.name AS ColumnName ,
        C.column_id AS ColumnOrder ,
        C.precision AS Precision ,
        C.scale AS Scale ,
        C.max_length AS MaxLength ,
        C.collation_name AS Collation ,
        C.Is_Identity AS IsIdentity ,
        ( CASE WHEN EXISTS ( SELECT 1
                             FROM   tempdb.sys.index_columns AS X
                             WHERE  X.index_id = B.index_id
                                    AND X.object_id = B.object_id
                                    AND X.column_id = C.column_id ) THEN 1
               ELSE 0
          END ) AS IsPrimaryKey ,
        C.system_type_id AS System_Type_Id ,
        LOWER(D.Name) AS TypeName,
        0 AS IsSynonym,
        D.is_user_defined,
        F.name
FROM    (@(Model.SelectDestination)) AS DestinationTable
        INNER JOIN tempdb.sys.tables   AS A ON A.object_id = OBJECT_ID('tempdb..' + DestinationTable.TempName)
        LEFT JOIN tempdb.sys.indexes   AS B ON B.object_id = A.object_id
                                        AND B.is_primary_key = 1
        INNER JOIN tempdb.sys.columns  AS C ON C.object_id = A.object_id
        INNER JOIN tempdb.sys.types    AS D ON D.system_type_id = C.system_type_id
                                     AND D.user_type_id = C.user_type_id
        INNER JOIN sys.schemas AS F ON D.schema_id = F.schema_id
ORDER BY DestinationName ,
        ColumnOrder

/* DROP TEMPORARY TABLE */
@(Model.DropTemporaryTable)
";

            var createTables = new StringBuilder();
            var dropTables = new StringBuilder();
            var selects = new System.Collections.Generic.List<string>();

            for (int index = 0; index < tableNames.Length; index++)
            {
                var tableName = tableNames[index];
                // A new GUID per name, with its dashes removed, gives each copy its own temporary
                // name after the # prefix.
                var tempTableName = "#" + System.Guid.NewGuid().ToString().Replace("-","");

                // Placeholder {1} is the temporary name and {0} the source, so each line reads
                // like "SELECT TOP 0 * INTO #name FROM [dbo].[Orders]".
                createTables.AppendFormat("SELECT TOP 0 * INTO {1} FROM {0}" + System.Environment.NewLine, tableName, tempTableName);
                dropTables.AppendFormat("DROP TABLE {0}" + System.Environment.NewLine, tempTableName);

                var tableParameterName = "@Table_" + index;
                var tableParameter = command.CreateParameter();
                tableParameter.ParameterName = tableParameterName;
                tableParameter.Value = tableName;
                command.Parameters.Add(tableParameter);

                // The temporary name is passed as a second parameter, and the query finds the copy
                // with OBJECT_ID('tempdb..' + TempName).
                var tempParameterName = "@Table_Temp_" + index;
                var tempParameter = command.CreateParameter();
                tempParameter.ParameterName = tempParameterName;
                tempParameter.Value = tempTableName;
                command.Parameters.Add(tempParameter);

                selects.Add("SELECT " + tableParameterName + " AS Name, " + tempParameterName + " AS TempName");
            }

            var selectDestination = string.Join(" UNION ALL ", selects);

            return query
                .Replace("@(Model.SelectDestination)", selectDestination)
                .Replace("@(Model.CreateTemporaryTable)", createTables.ToString())
                .Replace("@(Model.DropTemporaryTable)", dropTables.ToString());
        }
    }
    /// <summary>
    /// Runs the temp-table batch on its own connection opener and adds a Table for each name that
    /// returned columns, reusing an entry already in the dictionary. New entries get IsDisabled and
    /// all three trigger flags set to true, because no trigger query runs on this path. Names with
    /// no copy produce no rows and stay absent for the caller's check.
    /// </summary>
    internal void LoadTempTables(string version, System.Collections.Generic.Dictionary<string, Z.BulkOperations.Internal.InformationSchema.Table> tables, params string[] tableNames)
    {
        using (RetryingConnectionOpener connection = new RetryingConnectionOpener(Operation))
        {
            using (var command = connection.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;

                if (Operation.TimeOutSeconds > 0)
                    command.CommandTimeout = Operation.TimeOutSeconds;

                command.CommandText = this.BuildTempTableQuery(command, tableNames);
                using (var reader = this.ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation))
                {
                    // The SELECT INTO statements return no result set, so the first result set
                    // read here is the column rows.
                    while (reader.Read())
                    {
                        var tableName = reader.GetString(0);

                        if (!tables.ContainsKey(tableName))
                        {
                            tables.Add(tableName, new Z.BulkOperations.Internal.InformationSchema.Table { Name = tableName, ProductVersion = version, IsDisabled = true, HasInsertTrigger = true, HasDeleteTrigger = true, HasUpdateTrigger = true });
                        }

                        var table = tables[tableName];

                        this.ReadColumnInfo(table, reader);
                    }
                }
            }
        }
    }
    internal System.Collections.Generic.List<Z.BulkOperations.Internal.InformationSchema.Table> GetTableSchemas(RetryingConnectionOpener connection, params string[] tableNames)
    {
        {
            System.Collections.Generic.List<Z.BulkOperations.Internal.InformationSchema.Table> tables =
                new System.Collections.Generic.List
                    <Z.BulkOperations.Internal.InformationSchema.Table>();

            var versionQuery =
                "SELECT @@VERSION;" + System.Environment.NewLine;
            var selectTemplate =
                "SELECT TOP 0 * FROM {0};" + System.Environment.NewLine;

            // Names are written into the SQL text as the callers pass them, already in
            // GetDropTableSql form; [dbo].[Orders] gives "SELECT TOP 0 * FROM [dbo].[Orders];".
            var query =
                versionQuery + string.Join(System.Environment.NewLine, tableNames.Select(x => selectTemplate.Replace("{0}", x)));

            using (System.Data.Common.DbCommand command = connection.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;

                if (Operation.TimeOutSeconds > 0)
                    command.CommandTimeout = Operation.TimeOutSeconds;

                command.CommandText = query;

                using (var reader = this.ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation))
                {
                    reader.Read();

                    var version = reader.GetString(0);

                    while (reader.NextResult())
                    {
                        var schemaTable = CoreExtensions.GetSchemaTable_Core(reader);

                        Z.BulkOperations.Internal.InformationSchema.Table table = new Z.BulkOperations.Internal.InformationSchema.Table {Name = tableNames[tables.Count], ProductVersion = version};

                        tables.Add(table);

                        foreach (System.Data.DataRow row in schemaTable.Rows)
                        {
                            // Fields are filled by position, as in ReadColumnInfo: Precision takes
                            // ColumnOrdinal, Scale ColumnSize, IsIdentity the IsKey flag, and
                            // IsNullable the IsIdentity flag. DefaultValue takes ProviderType as a
                            // SqlDbType and Collation the UDT assembly-qualified name.
                            var column = new ColumnInfo { TypeName = "[" + row["ColumnName"] + "]", Name = row["ColumnName"].ToString(), Precision = System.Convert.ToInt32(row["ColumnOrdinal"]), Scale = System.Convert.ToInt32(row["ColumnSize"]), IsIdentity = System.Convert.ToBoolean(row["IsKey"]), IsNullable = System.Convert.ToBoolean(row["IsIdentity"]), DefaultValue = (System.Data.SqlDbType)(int)row["ProviderType"], Collation = row["UdtAssemblyQualifiedName"].ToString() };
                            var dataTypeName = CoreExtensions.ToLower_InvariantCulture_Core(row["DataTypeName"].ToString());

                            var columnSize = System.Convert.ToInt32(row["ColumnSize"]);
                            var precision = System.Convert.ToInt32(row["NumericPrecision"]);
                            var scale = System.Convert.ToInt32(row["NumericScale"]);

                            column.MaxLength = precision;
                            column.Position = scale;

                            if (dataTypeName == "varchar" || dataTypeName == "char" || dataTypeName == "varbinary" || dataTypeName == "binary")
                            {
                                // Max types report ColumnSize as int.MaxValue in the schema table;
                                // nvarchar and nchar use ColumnSize as is, with no halving.
                                if (columnSize == int.MaxValue)
                                    column.Schema = dataTypeName + "(max) NULL";
                                else
                                    column.Schema = dataTypeName + "(" + columnSize + ") NULL";
                            }
                            else if (dataTypeName == "nvarchar" || dataTypeName == "nchar")
                            {
                                if (columnSize == int.MaxValue)
                                    column.Schema = dataTypeName + "(max) NULL";
                                else
                                    column.Schema = dataTypeName + "(" + columnSize + ") NULL";
                            }
                            else if (dataTypeName == "datetime")
                            {
                                column.Schema = "datetime NULL";
                            }
                            else if (dataTypeName == "datetime2" || dataTypeName == "datetimeoffset")
                            {
                                column.Schema = dataTypeName + "(" + scale + ") NULL";
                            }
                            else if (dataTypeName == "decimal" || dataTypeName == "numeric")
                            {
                                column.Schema = dataTypeName + "(" + precision + ", " + scale + ") NULL";
                            }
                            else if (dataTypeName == "timestamp")
                            {
                                column.Schema = "varbinary(8) NULL";
                            }
                            else if (dataTypeName.Contains("sys.geometry"))
                            {
                                column.Schema = "geometry NULL";
                                column.Collation = "sqlgeometry";
                            }
                            else if (dataTypeName.Contains("sys.geography"))
                            {
                                column.Schema = "geography NULL";
                                column.Collation = "sqlgeography";
                            }
                            else if ((System.Data.SqlDbType)column.DefaultValue == System.Data.SqlDbType.Udt)
                            {
                                // Other UDTs keep only the last dotted segment of DataTypeName:
                                // "db.dbo.MyType" gives "MyType NULL".
                                column.Schema = row["DataTypeName"].ToString().Split('.').Last() + " NULL";
                                column.Collation = row["DataTypeName"].ToString().Split('.').Last();
                            }
                            else
                            {
                                // Remaining types use DataTypeName as reported, such as "int
                                // NULL", without the schema prefix that ReadColumnInfo adds.
                                column.Schema = row["DataTypeName"] + " NULL";
                            }

                            if (dataTypeName == "text" || dataTypeName == "ntext" || dataTypeName == "image")
                                column.Scale = -1;

                            if (column.IsNullable)
                                table.Identity = column;

                            if (column.IsIdentity)
                                table.PrimaryKeyColumns.Add(column);

                            // Here the column is added to Columns only after its fields are set.
                            table.Columns.Add(column);
                        }
                    }
                }
            }

            return tables;
        }
    }
    /// <summary>
    /// Passes false for skipCached, so the destination table is always queried from the server and
    /// its cache entry refreshed.
    /// </summary>
    internal override Z.BulkOperations.Internal.InformationSchema.Table GetTableSchema()
    {
        return ResolveTables(false, Operation.Config.DestinationTableName);
    }
    /// <summary>
    /// Caps BatchSize so one batch stays within 2090 parameters. A delete counts only the key
    /// staging columns, other actions count all staging columns. With 10 columns the cap is 209
    /// rows, and a smaller configured BatchSize is kept.
    /// </summary>
    internal override void ReleaseResources()
    {
        const int maxSqlParamsPerBatch = 2090;
        var count = Operation.ActionType == Z.BulkOperations.BulkOperationActionType.Delete ? Operation.Config.KeyStagingColumns.Count : Operation.Config.StagingColumns.Count;
        var batchCount = maxSqlParamsPerBatch / count;
        Operation.Config.BatchSize = System.Math.Min(Operation.Config.BatchSize, batchCount);
    }
    /// <summary>
    /// Returns the same executor instance that ExecuteActions uses.
    /// </summary>
    internal override BulkOperationExecutor Dialect
    {
        get
        {
            return RowWriter;
        }
    }
    /// <summary>
    /// Contexts come from RowReader; ExecuteActions runs such a list through RowWriter.
    /// </summary>
    internal override System.Collections.Generic.List<BulkOperationContext> CreateActions()
    {
        {
            return RowReader.Execute(this.Operation);
        }
    }
    internal override void ExecuteActions(System.Collections.Generic.List<BulkOperationContext> contexts)
    {
        {
            RowWriter.Execute(contexts);
        }
    }
    /// <summary>
    /// The working table name is the destination's cache key, not a SQL identifier.
    /// </summary>
    internal override string GetWorkingTableName()
    {
        return BuildCacheKey(Operation.Config.DestinationTableName);
    }
    /// <summary>
    /// Opens a connection opener only to read DataSource and Database. For "dbo.Orders" on server
    /// srv and database Db, the key is this type's full name, then ";", then
    /// "srv.Db.[dbo].[Orders]". So the same table on another server, another database or under
    /// another provider type gets a separate entry.
    /// </summary>
    internal string BuildCacheKey(string tableName)
    {
        using (RetryingConnectionOpener opener = new RetryingConnectionOpener(Operation))
        {
            var connection = opener.Connection;
            return this.GetType().FullName + ';' + connection.DataSource + '.' + connection.Database + '.' + this.GetDropTableSql(tableName);
        }
    }
    /// <summary>
    /// Each provider instance creates its own executor and runner.
    /// </summary>
    internal SqlBulkExecutor2 RowWriter = new SqlBulkExecutor2();
    internal BulkOperationRunner2 RowReader = new BulkOperationRunner2();
    public SqlServerSchemaProvider()
    {
    }
}
