/*
 * Builds the column mappings of a bulk operation by matching source member names, data columns or
 * column positions to the destination table's columns, and checks the batch settings. MapByName,
 * MapByIndexerName and MapByOrdinal read names or counts from Config.DataSource (MapByName also
 * reads the element type) and append ColumnMapping2 entries to Config.AllMappings and
 * Config.InputMappings. Each of them wraps any failure in an exception that names its AutoMap
 * mode. The Apply...Expression methods then find entries in Config.AllMappings by the property
 * names an expression yields, and set flags or fill the merge column lists, so they affect only
 * mappings that already exist. The Has... methods report whether each expression was set, and the
 * Validate... methods check numeric limits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using Z.BulkOperations.Internal;

namespace Z.BulkOperations
{
    /// <summary>
    /// A bulk operation allowing you to bulk insert or bulk update or bulk delete entities to any databases.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Collects the names that MapByName matches against the destination table, and the order
        /// of checks decides the source. A null Source reflects over ElementType. Otherwise
        /// Config.DataSource is checked first: DataTable, DataRow and data reader sources give
        /// their column names. After that, the runtime shape of Source decides whether the first
        /// entity or a generic argument supplies the names. Names are neither deduplicated nor
        /// checked against the table here.
        /// </summary>
        private List<string> GetSourceColumnNames()
        {
            var columnMemberNames = new List<string>();

            // Object
            object batch = Config.DataSource;

            // With no Source, names come from ElementType alone: every public property that takes
            // no index parameters, then every public field. Indexers such as this[int] are
            // therefore never listed.
            if (Source == null)
            {
                PropertyInfo[] properties = ElementType.GetProperties();
                FieldInfo[] fields = ElementType.GetFields();

                foreach (PropertyInfo property in properties)
                {
                    if (property.GetIndexParameters().Length == 0)
                    {
                        columnMemberNames.Add(property.Name);
                    }
                }

                foreach (var field in fields)
                {
                    columnMemberNames.Add(field.Name);
                }

                return columnMemberNames;
            }

            // A Source with no Config.DataSource gives an empty list, which makes MapByName raise its
            // exception.
            if (batch == null)
            {
                return columnMemberNames;
            }

            // Data Table
            var dataTable = batch as DataTableSource;
            // A DataTableSource lists its columns in table order; for example, columns Id and Name
            // give ["Id", "Name"].
            if (dataTable != null)
            {
                DataTable table = dataTable.Table;
                for (var i = 0; i < table.Columns.Count; i++)
                {
                    columnMemberNames.Add(table.Columns[i].ColumnName);
                }
                return columnMemberNames;
            }

            // Data Row
            var dataRow = batch as DataRowSource;
            if (dataRow != null)
            {
                // Only the first row is read, because a DataRow exposes its owning Table and that
                // table's columns. An empty row sequence returns no names, and MapByName then
                // throws.
                var firstEntity = dataRow.RowEnumerable.FirstOrDefault();
                if (firstEntity != null)
                {
                    DataTable table = firstEntity.Table;
                    for (var i = 0; i < table.Columns.Count; i++)
                    {
                        columnMemberNames.Add(table.Columns[i].ColumnName);
                    }
                }
                return columnMemberNames;
            }

            // Data Reader
            var dataReader = batch as DataReaderSource;
            if (dataReader != null)
            {
                IDataReader reader = dataReader.Reader;

                // GetName reads the reader's schema, so no row has to be read before the names are
                // known.
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    columnMemberNames.Add(reader.GetName(i));
                }
                return columnMemberNames;
            }

            // The Expando checks come before the generic-type check. The keys of the first
            // ExpandoObject become the names, so later entities that carry extra keys add nothing.
            if (Source is IList<ExpandoObject>)
            {
                // The entities are read from Config.DataSource rather than from Source. An empty list
                // yields no names.
                var firstEntity = ((IList<ExpandoObject>)Config.DataSource.Source).FirstOrDefault();
                if (firstEntity != null)
                {
                    // ExpandoObject implements IDictionary<string, object>, so this assignment
                    // exposes its member names as Keys.
                    IDictionary<string, object> expandoObjectDictionary = firstEntity;
                    columnMemberNames.AddRange(expandoObjectDictionary.Keys);
                }
            }
            else if (Source is IEnumerable<ExpandoObject>)
            {
                // Any other sequence of ExpandoObject is enumerated as IEnumerable<object>, and
                // only its first item is used.
                var firstEntity = (ExpandoObject)((IEnumerable<object>)Config.DataSource.Source).FirstOrDefault();
                if (firstEntity != null)
                {
                    IDictionary<string, object> expandoObjectDictionary = firstEntity;
                    columnMemberNames.AddRange(expandoObjectDictionary.Keys);
                }
            }
            else if (Source.GetType().IsGenericTypeCore())
            {
                // For other generic Source types, the first generic argument is reflected over and
                // no entity is read, so even an empty sequence can give names.
                var genericTypeArgument0 = Source.GetType().GetGenericArguments()[0];

                // No names are added when the argument is object, is ExpandoObject, has a name
                // starting with "<>", has a full name starting with "System.", or when Source's
                // text contains "__AnonymousType". For example, a List<int> has System.Int32 as
                // its argument, so it ends with an empty list and MapByName throws.
                if (genericTypeArgument0 != typeof (object) && genericTypeArgument0 != typeof (ExpandoObject)
                    && !genericTypeArgument0.Name.StartsWith_InvariantCulture_Core("<>")
                    && !genericTypeArgument0.FullName.StartsWith_InvariantCulture_Core("System.")
                    && !Source.ToString().Contains("__AnonymousType"))
                {
                    PropertyInfo[] properties = genericTypeArgument0.GetProperties();
                    FieldInfo[] fields = genericTypeArgument0.GetFields();

                    foreach (PropertyInfo property in properties)
                    {
                        if (property.GetIndexParameters().Length == 0)
                        {
                            columnMemberNames.Add(property.Name);
                        }
                    }

                    foreach (var field in fields)
                    {
                        columnMemberNames.Add(field.Name);
                    }
                }
            }
            else if (Source is IEnumerable<object>)
            {
                // Reached only for sources that are not generic types but still enumerate as
                // objects. An empty sequence or a null first item adds no names.
                dynamic firstObject = ((IEnumerable<object>)Config.DataSource.Source).FirstOrDefault();

                // dynamic equivalent of entity.GetType().GetProperties/GetFields
                if (firstObject != null)
                {
                    // An ExpandoObject item gives its keys. Any other item is reflected over by
                    // its runtime type, so the names follow the first item's actual class.
                    if (firstObject is ExpandoObject)
                    {
                        IDictionary<string, object> expandoObjectDictionary = (IDictionary<string, object>)firstObject;
                        columnMemberNames.AddRange(expandoObjectDictionary.Keys);
                    }
                    else
                    {
                        dynamic firstObjectType = firstObject.GetType();

                        PropertyInfo[] properties = firstObjectType.GetProperties();
                        FieldInfo[] fields = firstObjectType.GetFields();

                        foreach (PropertyInfo property in properties)
                        {
                            if (property.GetIndexParameters().Length == 0)
                            {
                                columnMemberNames.Add(property.Name);
                            }
                        }

                        foreach (FieldInfo field in fields)
                        {
                            columnMemberNames.Add(field.Name);
                        }
                    }
                }
            }

            // An empty result from the Source branches means no names could be found, and
            // MapByName turns that into an error.
            return columnMemberNames;
        }

        /// <summary>
        /// Repeats the data-source part of GetSourceColumnNames without the Source or reflection
        /// fallback. Only DataTableSource, DataRowSource (first row) and DataReaderSource give
        /// names. Any other Config.DataSource, including null, gives an empty list, because every
        /// 'as' cast then yields null.
        /// </summary>
        private List<string> GetDataColumnNames()
        {
            var columnMemberNames = new List<string>();

            // Object
            object batch = Config.DataSource;

            // Data Table
            var dataTable = batch as DataTableSource;
            if (dataTable != null)
            {
                DataTable table = dataTable.Table;
                for (var i = 0; i < table.Columns.Count; i++)
                {
                    columnMemberNames.Add(table.Columns[i].ColumnName);
                }
            }
            else
            {
                // Data Row
                var dataRow = batch as DataRowSource;
                if (dataRow != null)
                {
                    var firstEntity = dataRow.RowEnumerable.FirstOrDefault();
                    if (firstEntity != null)
                    {
                        DataTable table = firstEntity.Table;
                        for (var i = 0; i < table.Columns.Count; i++)
                        {
                            columnMemberNames.Add(table.Columns[i].ColumnName);
                        }
                    }
                }
                else
                {
                    // Data Reader
                    var dataReader = batch as DataReaderSource;
                    if (dataReader != null)
                    {
                        IDataReader reader = dataReader.Reader;

                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            columnMemberNames.Add(reader.GetName(i));
                        }
                    }
                }
            }

            return columnMemberNames;
        }

        private List<string> GetByIndexerNames()
        {
            var columnMemberNames = new List<string>();

            // Text takes precedence over the expression. The text is split on ';' with empty parts
            // dropped but not trimmed, so "Id;;Name" gives ["Id", "Name"] while "Id; Name" gives
            // ["Id", " Name"]. The expression path takes each accessor's Value. With neither set,
            // the list is empty.
            if (!string.IsNullOrEmpty(ByIndexerNameText))
            {
                columnMemberNames = ByIndexerNameText.Split(new[] {";"}, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            else if (ByIndexerNameExpression != null)
            {
                columnMemberNames = ExpressionHelper2.GetExpressionPropertyNames(ByIndexerNameExpression).Select(p => p.Value).ToList();
            }

            return columnMemberNames;
        }

        /// <summary>
        /// Maps destination columns to data-source columns by name, reading values through index
        /// accessors keyed by that name. Names that are absent from Config.Table.ColumnsByName are
        /// passed over without error. Each mapping goes to both AllMappings and InputMappings. The
        /// method throws when the data source yields no names, for example a plain object list or
        /// an empty DataRow sequence.
        /// </summary>
        private void MapByIndexerName()
        {
            var activated = false;

            try
            {
                List<string> alternateColumnNames = GetDataColumnNames();

                // activated means that names were found, not that any of them matched. A source
                // whose columns all miss the table still succeeds, with no mappings.
                if (alternateColumnNames.Count > 0)
                {
                    foreach (string columnName in alternateColumnNames)
                    {
                        if (Config.Table.ColumnsByName.ContainsKey(columnName))
                        {
                            // The case-sensitivity flag is the inverse of
                            // IsDestinationCaseInsensitive, and AllowFallback is passed through.
                            // The last argument is false in both ResolveColumn calls in this file.
                            var columnInfo = ResolveColumn(columnName, !Config.IsDestinationCaseInsensitive, AllowFallback, false);

                            var mapColumnInfo = new ColumnMapping2
                                                    {
                                                        Source = Config.DataSource.GetIndexAccessor(columnName),
                                                        Column = columnInfo,
                                                        ColumnName = columnInfo.Name,
                                                        DestinationName = columnInfo.TypeName,
                                                        StagingName = columnInfo.TypeName,
                                                        UdtName = columnInfo.UdtName,
                                                    };

                            Config.AllMappings.Add(mapColumnInfo);
                            Config.InputMappings.Add(mapColumnInfo);
                        }
                    }

                    activated = true;
                }
            }
            catch (Exception exception)
            {
                // Any error inside the loop is rethrown with the AutoMap mode in the message and
                // the original error as the inner exception.
                throw new Exception("An error occured while resolving AutoMap.ByIndexerName. See the inner exception for details.", exception);
            }

            // Reached without an exception only when no names were found, so this error carries no
            // inner exception.
            if (!activated)
            {
                throw new Exception("An error occured while resolving AutoMap.ByIndexerName. See the inner exception for details.");
            }
        }

        /// <summary>
        /// Follows the same rules as GetByIndexerNames, but for the names flagged IsByName: text
        /// split on ';' wins over the expression, and with neither set the list is empty.
        /// </summary>
        private List<string> GetByNames()
        {
            var columnMemberNames = new List<string>();

            if (!string.IsNullOrEmpty(ByNameText))
            {
                columnMemberNames = ByNameText.Split(new[] {";"}, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            else if (ByNameExpression != null)
            {
                columnMemberNames = ExpressionHelper2.GetExpressionPropertyNames(ByNameExpression).Select(p => p.Value).ToList();
            }

            return columnMemberNames;
        }

        /// <summary>
        /// Matches the source member names from GetSourceColumnNames to destination columns. Each
        /// match gets a named accessor, an optional value-converter wrapper, the IsByName and
        /// IsByIndexerName flags, and entries in the mapping lists. Columns already present in
        /// InputMappings are skipped and keep their earlier mapping. The method throws when no
        /// source names exist, but not when names exist and none match.
        /// </summary>
        private void MapByName()
        {
            var activated = false;

            try
            {
                List<string> alternateColumnNames = GetSourceColumnNames();
                // Both lists are built once before the loop. They only set flags and never add or
                // remove a mapping.
                List<string> byNames = GetByNames();
                List<string> byIndexerNames = GetByIndexerNames();

                if (alternateColumnNames.Count > 0)
                {
                    foreach (string columnName in alternateColumnNames)
                    {
                        if(Config.Table.ColumnsByName.ContainsKey(columnName))
                        {
                            var columnInfo = ResolveColumn(columnName, !Config.IsDestinationCaseInsensitive, AllowFallback, false);

                            // A key (or synchronize delete key) expression already mapped this column.
                            if (Config.InputMappings.Any(m => ReferenceEquals(m.Column, columnInfo))) continue;

                            // Uses CreateAccessor, where MapByIndexerName and MapByOrdinal use
                            // GetIndexAccessor.
                            var mapColumnInfo = new ColumnMapping2
                                                    {
                                                        Source = Config.DataSource.CreateAccessor(columnName),
                                                        Column = columnInfo,
                                                        ColumnName = columnInfo.Name,
                                                        DestinationName = columnInfo.TypeName,
                                                        StagingName = columnInfo.TypeName,
                                                        UdtName = columnInfo.UdtName,
                                                    };

                            // create converter
                            if (ValueConverter != null)
                            {
                                // A FuncAccessor built from the column name, ValueConverter and
                                // the original accessor replaces the mapping's Source. The mapping
                                // is also recorded in ValueConverterMappings.
                                mapColumnInfo.Source = new FuncAccessor(columnName, ValueConverter, mapColumnInfo.Source);
                                Config.ValueConverterMappings.Add(mapColumnInfo);
                            }

                            if (byNames.Count > 0)
                            {
                                // A listed name matches when it equals the source member name.
                                // When the list came from ByNameText, it also matches on the
                                // resolved column name or on the whole text. That second form
                                // matters only when the resolved column name differs from the
                                // member name, for example in letter case. List.Contains compares
                                // with exact case.
                                if (byNames.Contains(columnName) ||
                                            (!string.IsNullOrEmpty(ByNameText) && (byNames.Contains(columnInfo.Name) || ByNameText == columnInfo.Name)))
                                {
                                    mapColumnInfo.IsByName = true;
                                }
                            }

                            if (byIndexerNames.Count > 0)
                            {
                                // Applies the same matching rule to IsByIndexerName, using
                                // ByIndexerNameText and the indexer names. The flag is set here,
                                // but this method keeps no separate list of these mappings.
                                if (byIndexerNames.Contains(columnName) ||
                                            (!string.IsNullOrEmpty(ByIndexerNameText) && (byIndexerNames.Contains(columnInfo.Name) || ByIndexerNameText == columnInfo.Name)))
                                {
                                    mapColumnInfo.IsByIndexerName = true;
                                }
                            }

                            // Only IsByName mappings go to ByNameMappings, while every matched
                            // mapping goes to AllMappings.
                            if (mapColumnInfo.IsByName)
                            {
                                Config.ByNameMappings.Add(mapColumnInfo);
                            }

                            Config.AllMappings.Add(mapColumnInfo);

                            // The mapping stays out of InputMappings only when all of these hold:
                            // DefaultValue is non-null, it prints as "Timestamp", and the provider
                            // is SqlServer, GlimpseSqlServer or
                            // HibernatingRhinosAppenderSqlServer. Such a column remains in
                            // AllMappings, so the Apply methods can still flag it. A "Timestamp"
                            // column on any other provider is still an input.
                            if (columnInfo.DefaultValue == null || columnInfo.DefaultValue.ToString() != "Timestamp"
                                || (Provider2 != ProviderType.GlimpseSqlServer &&
                                    Provider2 != ProviderType.HibernatingRhinosAppenderSqlServer
                                    && Provider2 != ProviderType.SqlServer))
                            {
                                Config.InputMappings.Add(mapColumnInfo);
                            }
                        }
                    }
                    // As in MapByIndexerName, finding names is enough to succeed; zero matches
                    // still count as success.
                    activated = true;
                }
            }
            catch (Exception exception)
            {
                throw new Exception("An error occured while resolving AutoMap.ByName. See the inner exception for details.", exception);
            }

            if (!activated)
            {
                throw new Exception("An error occured while resolving AutoMap.ByName. See the inner exception for details.");
            }
        }

        /// <summary>
        /// Maps by position: the n-th data-source column feeds the n-th eligible destination column
        /// in Config.Table.Columns order. The source column count comes from a DataTableSource, a
        /// DataReaderSource, the first row of a DataRowSource, or an IDataReader; any other source
        /// gives -1. For Insert, nullable columns are skipped and use no source index. For other
        /// actions every column is eligible.
        /// </summary>
        private void MapByOrdinal()
        {
            var activated = false;

            try
            {
                object bulkObj = Config.DataSource;
                // A DataRowSource with no rows makes First() throw, and the catch below wraps that
                // error.
                int entityColumnsCount = bulkObj is DataTableSource
                                             ? ((DataTableSource)bulkObj).Table.Columns.Count
                                             : (bulkObj is DataReaderSource ? ((DataReaderSource)bulkObj).Reader.FieldCount
                                                 : (bulkObj is DataRowSource
                                                        ? ((DataRowSource)bulkObj).RowEnumerable.First().Table.Columns.Count
                                                        : (bulkObj is IDataReader ? ((IDataReader)bulkObj).FieldCount
                                                            : -1)));

                if (entityColumnsCount != -1)
                {
                    var index = 0;
                    // Example with table columns A (not null), B (nullable), C (not null) and a
                    // two-column source: Insert maps 0 to A and 1 to C, while Update maps 0 to A,
                    // maps 1 to B, and stops. Source columns beyond the eligible table columns
                    // stay unmapped. A zero-column source maps nothing but still succeeds.
                    for (var j = 0; j < Config.Table.Columns.Count; j++)
                    {
                        // Stops as soon as every source index has been assigned.
                        if (index == entityColumnsCount)
                            break;

                        ColumnInfo columnInfo = Config.Table.Columns[j];
                        if (ActionType != BulkOperationActionType.Insert ||
                            !columnInfo.IsNullable)
                        {
                            var mapColumnInfo = new ColumnMapping2
                                                    {
                                                        Source = Config.DataSource.GetIndexAccessor(index),
                                                        Column = columnInfo,
                                                        ColumnName = columnInfo.Name,
                                                        DestinationName = columnInfo.TypeName,
                                                        StagingName = columnInfo.TypeName,
                                                        UdtName = columnInfo.UdtName,
                                                    };

                            Config.AllMappings.Add(mapColumnInfo);
                            Config.InputMappings.Add(mapColumnInfo);
                            // index advances only when a column is mapped, so skipped nullable
                            // columns do not use up a source position.
                            index++;
                        }
                    }

                    activated = true;
                }
            }
            catch (Exception exception)
            {
                throw new Exception("An error occured while resolving AutoMap.ByOrdinal. See the inner exception for details.", exception);
            }

            // Reached only when the source kind produced -1.
            if (!activated)
            {
                throw new Exception("An error occured while resolving AutoMap.ByOrdinal. See the inner exception for details.");
            }
        }

        private void ValidateBatchDelayInterval()
        {
            // Zero is allowed; only negative values throw.
            if (DelayInterval < 0)
            {
                throw new Exception("Invalid BatchDelayInterval value. The value must be greater than or equal to Zero.");
            }
        }

        private void ValidateBatchSize()
        {
            // Accepts 0 through 1,000,000 inclusive, so -1 and 1,000,001 both throw.
            if (!(BatchSize2 >= 0 && BatchSize2 <= 1000000))
            {
                throw new Exception("Invalid BatchSize value. The value must be greater than or equal to Zero and less or equal to one million.");
            }
        }

        private void ValidateBatchTimeout()
        {
            // Zero is allowed; only a negative timeout throws.
            if (TimeOutSeconds < 0)
            {
                throw new Exception("Invalid BatchTimeout value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>
        /// Each Has... method reports whether its expression field was set. The matching Apply...
        /// method passes that same field to ExpressionHelper2.
        /// </summary>
        private bool HasIgnoreOnInsertExpression()
        {
            return _ignoreOnInsertExpression != null;
        }

        private bool HasCoalesceOnMergeUpdateExpression()
        {
            return _coalesceOnMergeUpdateExpression != null;
        }

        private bool HasCoalesceDestinationOnMergeUpdateExpression()
        {
            return _coalesceDestinationOnMergeUpdateExpression != null;
        }

        private bool HasIgnoreOnUpdateExpression()
        {
            return _ignoreOnUpdateExpression != null;
        }

        private bool HasIgnoreOnSynchronizeInsertExpression()
        {
            return _ignoreOnSynchronizeInsertExpression != null;
        }

        private bool HasIgnoreOnSynchronizeUpdateExpression()
        {
            return _ignoreOnSynchronizeUpdateExpression != null;
        }

        private bool HasColumnInputOutputExpression()
        {
            return _columnInputOutputExpression != null;
        }

        private bool HasMergeMatchedAndOneNotConditionExpression()
        {
            return _mergeMatchedAndOneNotConditionExpression != null;
        }

        private bool HasMergeMatchedAndConditionExpression()
        {
            return _mergeMatchedAndConditionExpression != null;
        }

        private bool HasIgnoreOnMergeInsertExpression()
        {
            return _ignoreOnMergeInsertExpression != null;
        }

        private bool HasIgnoreOnMergeUpdateExpression()
        {
            return _ignoreOnMergeUpdateExpression != null;
        }

        private bool HasColumnInputExpression()
        {
            return _columnInputExpression != null;
        }

        private bool HasColumnOutputExpression()
        {
            return _columnOutputExpression != null;
        }

        private bool HasColumnPrimaryKeyExpression()
        {
            return _columnPrimaryKeyExpression != null;
        }

        private bool HasColumnSynchronizeDeleteKeySubsetExpression()
        {
            return _columnSynchronizeDeleteKeySubsetExpression != null;
        }

        /// <summary>
        /// Compares each property's Key with the ObjectPropertyAttributeName of each mapping's
        /// Source in Config.AllMappings. The first match gets IsIgnoredOnInsert, and names with no
        /// match are passed over. It must run after a Map method has filled AllMappings, or nothing
        /// is marked. Unlike GetByNames, which reads Value, this compares Key.
        /// </summary>
        private void ApplyIgnoreOnInsertExpression()
        {
            IEnumerable<ValueAccessor> properties = ExpressionHelper2.GetExpressionPropertyNames(_ignoreOnInsertExpression);
            foreach (ValueAccessor property in properties)
            {
                ColumnMapping2 map = Config.AllMappings.FirstOrDefault(m => m.Source.ObjectPropertyAttributeName() == property.Key);

                if (map != null)
                {
                    map.IsIgnoredOnInsert = true;
                }
            }
        }

        /// <summary>
        /// Uses the same lookup as ApplyIgnoreOnInsertExpression. If several mappings share a name,
        /// only the first gets IsIgnoredOnUpdate.
        /// </summary>
        private void ApplyIgnoreOnUpdateExpression()
        {
            IEnumerable<ValueAccessor> properties = ExpressionHelper2.GetExpressionPropertyNames(_ignoreOnUpdateExpression);
            foreach (ValueAccessor property in properties)
            {
                ColumnMapping2 map = Config.AllMappings.FirstOrDefault(m => m.Source.ObjectPropertyAttributeName() == property.Key);

                if (map != null)
                {
                    map.IsIgnoredOnUpdate = true;
                }
            }
        }

        /// <summary>
        /// Uses the same first-match lookup in AllMappings and sets IsIgnoredOnSynchronizeInsert.
        /// Unmatched names change nothing.
        /// </summary>
        private void ApplyIgnoreOnSynchronizeInsertExpression()
        {
            IEnumerable<ValueAccessor> properties = ExpressionHelper2.GetExpressionPropertyNames(_ignoreOnSynchronizeInsertExpression);
            foreach (ValueAccessor property in properties)
            {
                ColumnMapping2 map = Config.AllMappings.FirstOrDefault(m => m.Source.ObjectPropertyAttributeName() == property.Key);

                if (map != null)
                {
                    map.IsIgnoredOnSynchronizeInsert = true;
                }
            }
        }

        /// <summary>
        /// Uses the same first-match lookup and sets IsIgnoredOnSynchronizeUpdate on each mapping
        /// found.
        /// </summary>
        private void ApplyIgnoreOnSynchronizeUpdateExpression()
        {
            IEnumerable<ValueAccessor> properties = ExpressionHelper2.GetExpressionPropertyNames(_ignoreOnSynchronizeUpdateExpression);
            foreach (ValueAccessor property in properties)
            {
                ColumnMapping2 map = Config.AllMappings.FirstOrDefault(m => m.Source.ObjectPropertyAttributeName() == property.Key);

                if (map != null)
                {
                    map.IsIgnoredOnSynchronizeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Uses the same first-match lookup and sets CoalesceDestinationOnMergeUpdate, a flag
        /// separate from CoalesceOnMergeUpdate.
        /// </summary>
        private void ApplyCoalesceDestinationOnMergeUpdateExpression()
        {
            IEnumerable<ValueAccessor> properties = ExpressionHelper2.GetExpressionPropertyNames(_coalesceDestinationOnMergeUpdateExpression);
            foreach (ValueAccessor property in properties)
            {
                ColumnMapping2 map = Config.AllMappings.FirstOrDefault(m => m.Source.ObjectPropertyAttributeName() == property.Key);

                if (map != null)
                {
                    map.CoalesceDestinationOnMergeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Uses the same first-match lookup and sets CoalesceOnMergeUpdate on each mapping found.
        /// </summary>
        private void ApplyCoalesceOnMergeUpdateExpression()
        {
            IEnumerable<ValueAccessor> properties = ExpressionHelper2.GetExpressionPropertyNames(_coalesceOnMergeUpdateExpression);
            foreach (ValueAccessor property in properties)
            {
                ColumnMapping2 map = Config.AllMappings.FirstOrDefault(m => m.Source.ObjectPropertyAttributeName() == property.Key);

                if (map != null)
                {
                    map.CoalesceOnMergeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Instead of setting a flag, appends each matched mapping to Config.MergeChangedColumns,
        /// in the order the expression's names are returned.
        /// </summary>
        private void ApplyMergeMatchedAndOneNotConditionExpression()
        {
            IEnumerable<ValueAccessor> properties = ExpressionHelper2.GetExpressionPropertyNames(_mergeMatchedAndOneNotConditionExpression);
            foreach (ValueAccessor property in properties)
            {
                ColumnMapping2 map = Config.AllMappings.FirstOrDefault(m => m.Source.ObjectPropertyAttributeName() == property.Key);

                if (map != null)
                {
                    Config.MergeChangedColumns.Add(map);
                }
            }
        }

        /// <summary>
        /// Appends each matched mapping to Config.MergeMatchColumns, using the same
        /// Key-to-ObjectPropertyAttributeName lookup.
        /// </summary>
        private void ApplyMergeMatchedAndConditionExpression()
        {
            IEnumerable<ValueAccessor> properties = ExpressionHelper2.GetExpressionPropertyNames(_mergeMatchedAndConditionExpression);
            foreach (ValueAccessor property in properties)
            {
                ColumnMapping2 map = Config.AllMappings.FirstOrDefault(m => m.Source.ObjectPropertyAttributeName() == property.Key);

                if (map != null)
                {
                    Config.MergeMatchColumns.Add(map);
                }
            }
        }

        /// <summary>
        /// Uses the same first-match lookup and sets IsIgnoredOnMergeInsert. Names with no mapping
        /// in AllMappings are passed over.
        /// </summary>
        private void ApplyIgnoreOnMergeInsertExpression()
        {
            IEnumerable<ValueAccessor> properties = ExpressionHelper2.GetExpressionPropertyNames(_ignoreOnMergeInsertExpression);
            foreach (ValueAccessor property in properties)
            {
                ColumnMapping2 map = Config.AllMappings.FirstOrDefault(m => m.Source.ObjectPropertyAttributeName() == property.Key);

                if (map != null)
                {
                    map.IsIgnoredOnMergeInsert = true;
                }
            }
        }
    }
}
