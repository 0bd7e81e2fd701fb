using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Z.BulkOperations.Internal;

// ReSharper disable once CheckNamespace
namespace Z.BulkOperations {
    public partial class BulkOperation : IDisposable {
        #region Resolve - Column Name
        /// <summary>
        /// Verify that no two output 'Column' are mapped to the same destination.
        /// </summary>
        private void ValidateUniqueDestinations() {
            var isValid = false;
            try {
                var names = new HashSet<string>();

                foreach (var item in Config.AllMappings) {
                    var direction = item.MappingDirection;

                    if (direction == ColumnMappingDirectionType.Output && names.Contains(item.ColumnName))
                        throw new Exception($"The following destination column is mapped more than once: '{item.ColumnName}'.");

                    names.Add(item.ColumnName);
                }

                isValid = true;
            }
            catch (Exception ex) {
                throw new Exception("One of your column have a destination mapped more than once. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Verify that every column which is not a formula resolved to a destination column.
        /// </summary>
        /// <exception cref="System.Exception">An error has occured while resolving the destination column mapping.</exception>
        private void ValidateDestinationMappings() {
            foreach (var item in Config.AllMappings) {
                if (item.MappingDirection == ColumnMappingDirectionType.Formula) continue;

                if (item.Column != null) continue;

                throw new Exception("An error occured while resolving the destination column mapping.");
            }
        }

        /// <summary>
        /// Verify the destination column ordinals are valid and within range.
        /// </summary>
        /// <exception cref="System.Exception">One of you destination ordinal is out of range.</exception>
        /// <exception cref="System.Exception">A destination column ordinal is out of range. See the inner exception for details.</exception>
        private void ValidateDestinationOrdinals() {
            var isValid = false;

            try {
                var count = Config.Table.Columns.Count;

                foreach (var item in Config.ColumnMappingsByOrdinal) {
                    if (item.Mapping.DestinationOrdinalValue < 0 || item.Mapping.DestinationOrdinalValue >= count)
                        throw new Exception($"The destination ordinal: '{item.Mapping.DestinationOrdinalValue}' is out of range. The ordinal value must be between 0 and '{count - 1}.");
                }

                isValid = true;
            }
            catch (Exception ex) {
                throw new Exception("A destination column ordinal is out of range. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Returns True if the user mapped a source column using an expression.
        /// </summary>
        /// <returns>Returns True if the user mapped a source column using an expression; Otherwise False.</returns>
        private bool HasExpressionColumns() {
            return Config.SourceExpressionMappings.Count > 0;
        }

        /// <summary>
        /// Returns True if the user mapped a source column using a column name.
        /// </summary>
        /// <returns>Returns True if the user mapped a source column using a column name; Otherwise False.</returns>
        private bool HasNameColumns() {
            return Config.SourceNameMappings.Count > 0;
        }

        /// <summary>
        /// Returns True if the user mapped a source column using an ordinal.
        /// </summary>
        /// <returns>Returns True if the user mapped a source column using an ordinal; Otherwise False.</returns>
        private bool HasOrdinalColumns() {
            return Config.SourceOrdinalMappings.Count > 0;
        }

        /// <summary>
        /// Returns True if the user mapped a source column using a constant value.
        /// </summary>
        /// <returns>Returns True if the user mapped a source column using a constant value; Otherwise False.</returns>
        private bool HasConstantColumns() {
            return Config.SourceValueMappings.Count > 0;
        }

        /// <summary>
        /// Returns True if the user mapped a source column using a value factory.
        /// </summary>
        /// <returns>Returns True if the user mapped a source column using a value factory; Otherwise False.</returns>
        private bool HasValueFactoryColumns() {
            return Config.SourceFactoryMappings.Count > 0;
        }

        /// <summary>
        /// Returns True if the source is a data table, a data reader or a list of data rows that is not flagged.
        /// </summary>
        /// <returns>Returns True if the source data exposes its columns by name; Otherwise False.</returns>
        private bool IsTableOrReaderSource() {
            if (Config.DataSource is DataTableSource || Config.DataSource is DataReaderSource)
                return true;

            if (Config.DataSource is DataRowSource)
                return !Config.DataSource.IsStreaming;

            return false;
        }

        /// <summary>
        /// Returns a list of all source name.
        /// </summary>
        /// <returns>A list of all source name.</returns>
        private List<string> GetSourceColumnNames2() {
            var names = new List<string>();

            switch (Config.DataSource) {
                case DataTableSource tableSource: {
                        var dataTable = tableSource.Table;
                        for (var i = 0; i < dataTable.Columns.Count; i++) names.Add(dataTable.Columns[i].ColumnName);
                    }
                    break;
                case DataRowSource rowSource: {
                        var row = rowSource.RowEnumerable.FirstOrDefault();
                        if (row != null) {
                            var dt = row.Table;

                            for (var i = 0; i < dt.Columns.Count; i++) names.Add(dt.Columns[i].ColumnName);
                        }
                    }
                    break;
                case DataReaderSource readerSource: {
                        var fields = readerSource.Reader;
                        for (var i = 0; i < fields.FieldCount; i++) names.Add(fields.GetName(i));
                    }
                    break;
            }

            return names;
        }

        /// <summary>
        /// Resolves the source name expression.
        /// </summary>
        /// <exception cref="System.Exception">An error occured while resolving a column expression. See the inner exception for details.</exception>
        private void ResolveExpressionColumns() {
            var isValid = false;

            try {
                foreach (var item in Config.SourceExpressionMappings) {
                    var expr = ExpressionHelper2.GetAccessor(item.Mapping.SourceLambda);
                    item.Source = Config.DataSource.CreateAccessor(expr);
                }

                isValid = true;
            }
            catch (Exception ex) {
                throw new Exception("An error occured while resolving a column expression. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Resolves the source column names, rejecting duplicate names.
        /// </summary>
        /// <exception cref="System.Exception">An error occured while resolving a column name. See the inner exception for details.</exception>
        private void ResolveColumnNames() {
            var isValid = false;

            Exception innerException = null;
            var columnName = "";
            var validColumnNames = GetSourceColumnNames2();
            var expectedNames = string.Join(",", validColumnNames);

            try {

                var sourceNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var ambiguousSourceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var sensitiveSourceNames = new Dictionary<string, string>();
                var sensitiveAmbiguousNames = new HashSet<string>();

                foreach (var validColumnName in validColumnNames) {
                    if (sourceNames.ContainsKey(validColumnName))
                        ambiguousSourceNames.Add(validColumnName);
                    else
                        sourceNames.Add(validColumnName, validColumnName);

                    if (sensitiveSourceNames.ContainsKey(validColumnName))
                        sensitiveAmbiguousNames.Add(validColumnName);
                    else
                        sensitiveSourceNames.Add(validColumnName, validColumnName);
                }

                // Resolve the names.
                foreach (var item in Config.SourceNameMappings) {
                    var column = item.Mapping.SourceNameValue;
                    columnName = column;

                    if (item.Mapping.SourceNameValue.StartsWith_InvariantCulture_Core("(?") ||
                        item.Mapping.SourceNameValue.StartsWith_InvariantCulture_Core("(??")) {
                        item.Source = new ValueAccessor(item.Mapping.SourceNameValue);
                        continue;
                    }

                    if (validColumnNames.Count == 0) {
                        if (item.IsSourceCaseSensitive)
                            item.Source = Config.DataSource.CreateAccessor(column);
                        else
                            item.Source = Config.DataSource.CreateAccessor("(?i:)" + column);

                        continue;
                    }

                    if (item.IsSourceCaseSensitive) {
                        if (sensitiveSourceNames.ContainsKey(column)) {
                            if (sensitiveAmbiguousNames.Contains(column))
                                throw new Exception("Duplicate Name");

                            item.Source = Config.DataSource.CreateAccessor(column);
                        }
                        else
                            throw new Exception("Column not found");
                    }
                    else {
                        if (sourceNames.ContainsKey(column)) {
                            if (ambiguousSourceNames.Contains(column))
                                throw new Exception("Duplicate Name");

                            item.Source = Config.DataSource.CreateAccessor(sourceNames[column]);
                        }
                        else
                            throw new Exception("Column not found.");
                    }

                }

                isValid = true;
            }
            catch (Exception ex) {
                innerException = ex;
            }

            if (!isValid)
                throw
                    new
                        Exception(
                        "An error occured while resolving a column name. See the inner exception for details.",
                        new Exception($"Column Name: '{columnName}', Valid Value: \"{expectedNames}\"", innerException));
        }

        /// <summary>
        /// Resolves the source oridnal.
        /// </summary>
        /// <exception cref="System.Exception">An error occured while resolving a column ordinal. See the inner exception for details.</exception>
        private void ResolveOrdinalColumns() {
            var isValid = false;

            try {
                foreach (var item in Config.SourceOrdinalMappings)
                    item.Source = Config.DataSource.GetIndexAccessor(item.Mapping.SourceOrdinal);

                isValid = true;
            }
            catch (Exception ex) {
                throw new Exception("An error occured while resolving a column ordinal. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Resolves the source constant.
        /// </summary>
        /// <exception cref="System.Exception">An error occured while resolving a column constant value. See the inner exception for details.</exception>
        private void ResolveConstantColumns() {
            var isValid = false;

            try {
                foreach (var item in Config.SourceValueMappings)
                    item.Source = new ConstantAccessor(item.Mapping.SourceValueObject);

                isValid = true;
            }
            catch (Exception ex) {
                throw new Exception("An error occured while resolving a column constant value. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Resolves the source value factory.
        /// </summary>
        /// <exception cref="System.Exception">An error occured while resolving a column value factory. See the inner exception for details.</exception>
        private void ResolveValueFactoryColumns() {
            var isValid = false;

            try {
                foreach (var item in Config.SourceFactoryMappings)
                    item.Source = new FuncAccessor(item.Mapping.SourceValueFactoryDelegate);

                isValid = true;
            }
            catch (Exception ex) {
                throw new Exception("An error occured while resolving a column value factory. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Verify that every input column resolved to a source value, a constant, a value factory or a formula.
        /// </summary>
        /// <exception cref="System.Exception">An error occured while resolving the source name mapping of one of your columns.</exception>
        private void ValidateSourceNameMappings() {
            foreach (var item in Config.InputMappings) {
                if (item.Source != null) continue;

                if (item.Mapping.SourceValueObject != null) continue;

                if (item.Mapping.SourceValueFactoryDelegate != null) continue;

                if (item.Mapping.FormulaInsertValue != null)
                    continue;

                throw new Exception("An error occured while resolving the source name mapping of one of your columns.");
            }
        }

        /// <summary>
        /// Verify that source column ordinals are valid and within range.
        /// </summary>
        /// <exception cref="System.Exception">One of you source column ordinal is out of range.</exception>
        /// <exception cref="System.Exception">A source column ordinal is out of range. See the inner exception for details.</exception>
        private void ValidateSourceOrdinals() {
            var isValid = false;

            try {
                var count = Config.DataSource is DataTableSource tableSource
                    ? tableSource.Table.Columns.Count
                    : Config.DataSource is DataReaderSource readerSource
                        ? readerSource.Reader.FieldCount
                        : Config.DataSource is DataRowSource dataRows ? dataRows.TypedList[0].Table.Columns.Count : -1;

                foreach (var item in Config.SourceOrdinalMappings) {
                    if (item.Mapping.SourceOrdinal < 0 || item.Mapping.SourceOrdinal >= count)
                        throw new Exception($"The source ordinal: '{item.Mapping.SourceOrdinal}' is out of range. The ordinal value must be between 0 and '{count - 1}.");
                }

                isValid = true;
            }
            catch (Exception ex) {
                throw new Exception("A source column ordinal is out of range. See the inner exception for details.", ex);
            }
        }

        #endregion


        /// <summary>
        /// Returns True if the user defined column mapping manually.
        /// </summary>
        /// <returns>Returns True if the user defined column mapping manually; Otherwise False.</returns>
        private bool HasColumnMappings() {
            return Config.CustomPropertyMappings.Count > 0;
        }

        /// <summary>
        /// Adds the row index column used to match the source rows.
        /// </summary>
        private void AddIdentityColumns() {
            if (Provider == ProviderType.Oracle ||
                Provider == ProviderType.OracleDevArt ||
                Provider == ProviderType.OracleManaged ||
                Provider == ProviderType.HibernatingRhinosAppenderOracle ||
                Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt ||
                Provider == ProviderType.HibernatingRhinosAppenderOracleManaged) {
                var oracleColumn = new ColumnMapping2 {
                    Source = new DefaultAccessor(),
                    ColumnName = "DRALAVEL_INDEX",
                    StagingName = "DRALAVEL_INDEX",
                    DestinationName = "\"DRALAVEL_INDEX\"",
                    UdtName = "DRALAVEL_INDEX",
                    Column = new ColumnInfo { UdtName = "DRALAVEL_INDEX", Name = "DRALAVEL_INDEX", Schema = "NUMBER(38)", DefaultValue = Provider == ProviderType.OracleDevArt ? 19 : 107 },
                    IsRowIndex = true
                };
                Config.StagingColumns.Add(oracleColumn);
                Config.KeyStagingColumns.Add(oracleColumn);
                return;
            }

            object dbType = SqlDbType.Int;
            if (Provider2 == ProviderType.PostgreSql)
                dbType = 9;
            else if (Provider2 == ProviderType.PostgreSqlDevArt)
                dbType = 23;

            var indexColumn = new ColumnMapping2 {
                Source = new DefaultAccessor(),
                ColumnName = "DRALAVEL_Index",
                StagingName = "DRALAVEL_Index",
                DestinationName = "[DRALAVEL_Index]",
                Column = new ColumnInfo { Name = "DRALAVEL_Index", Schema = "int", DefaultValue = dbType },
                IsRowIndex = true
            };
            Config.StagingColumns.Add(indexColumn);
            Config.KeyStagingColumns.Add(indexColumn);
        }

        /// <summary>
        /// Combines all column mapping sources in a list of all mapped columns.
        /// </summary>
        private void BuildColumnMappings() {
            var isValid = false;

            try {
                Config.CustomPropertyMappings.AddRange(columnMappings.Select(m => m));

                if (DataItems != null)
                    Config.CustomPropertyMappings.AddRange(Enumerable.Cast<ColumnMapping>(DataItems));

                if (ColumnMappings2 != null)
                    Config.CustomPropertyMappings.AddRange(ColumnMappings2.Select(item => (ColumnMapping)item));

                if (MappedItems != null)
                    Config.CustomPropertyMappings.AddRange(MappedItems.Select(item => item));

                isValid = true;
            }
            catch (Exception ex) {
                throw new Exception("An error occured while resolving column mapping. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Splits the input columns into the required ones and all of them.
        /// </summary>
        private void PartitionInputColumns() {
            foreach (var item in Config.InputMappings) {
                if (!item.Column.IsNullable && !item.IsIdentity)
                    Config.InsertColumns.Add(item);

                Config.AllInsertColumns.Add(item);
            }
        }

        /// <summary>
        /// Maps each column mapping to its source, destination, audit and direction lists.
        /// </summary>
        /// <exception cref="System.Exception">An error occured while resolving column mapping. See the inner exception for details.</exception>
        private void ClassifyColumnMappings() {
            var isValid = false;

            try {
                foreach (var item in Config.CustomPropertyMappings) {
                    var columnMapping = new ColumnMapping2 { Mapping = item, MappingDirection = item.Direction, IsPrimaryKey = item.IsPrimaryKey, IsOptional = item.IsOptional };
                    Config.AllMappings.Add(columnMapping);

                    if (item.ConcurrencyFlag) {
                        Config.CheckConcurrency = true;
                        Config.ConcurrencyColumns.Add(columnMapping);

                        if (item.DirectionValue == ColumnMappingDirectionType.None) {
                            Config.FormulaColumns.Add(columnMapping);
                            Config.OutputColumns.Add(columnMapping);
                        }
                    }

                    if (!string.IsNullOrEmpty(item.SourceNameValue))
                        Config.SourceNameMappings.Add(columnMapping);
                    else if (item.SourceOrdinalValue != -1)
                        Config.SourceOrdinalMappings.Add(columnMapping);
                    else if (item.SourceLambda != null)
                        Config.SourceExpressionMappings.Add(columnMapping);
                    else if (item.SourceValueObject != null)
                        Config.SourceValueMappings.Add(columnMapping);
                    else if (item.SourceValueFactoryDelegate != null) Config.SourceFactoryMappings.Add(columnMapping);

                    if (!string.IsNullOrEmpty(item.DestinationNameValue))
                        Config.ColumnMappingsAutoMatch.Add(columnMapping);
                    else if (item.DestinationOrdinalValue != -1)
                        Config.ColumnMappingsByOrdinal.Add(columnMapping);
                    else if (item.DestinationLambda != null) Config.ColumnMappingsByExpression.Add(columnMapping);

                    if (item.AuditModeValue == ColumnMappingAuditModeType.Exclude)
                        Config.AuditExcludeMappings.Add(columnMapping);
                    else if (item.AuditModeValue == ColumnMappingAuditModeType.Include) Config.AuditIncludeMappings.Add(columnMapping);

                    if (item.DirectionValue == ColumnMappingDirectionType.Input)
                        Config.InputMappings.Add(columnMapping);
                    else if (item.DirectionValue == ColumnMappingDirectionType.Output)
                        Config.OutputColumns.Add(columnMapping);
                    else if (item.DirectionValue == ColumnMappingDirectionType.InputOutput) {
                        Config.InputMappings.Add(columnMapping);
                        Config.OutputColumns.Add(columnMapping);
                    }
                    else if (item.DirectionValue == ColumnMappingDirectionType.Formula)
                        Config.FormulaColumns.Add(columnMapping);
                    else if (item.DirectionValue == ColumnMappingDirectionType.FormulaOutput) {
                        Config.FormulaColumns.Add(columnMapping);
                        Config.OutputColumns.Add(columnMapping);
                    }

                    if (item.PrimaryKeyFlag)
                        Config.PrimaryKeys.Add(columnMapping);
                    if (item.IdentityFlag)
                        columnMapping.IsIdentity = true;

                    var caseSensitiveSource = !Config.IsSourceCaseInsensitive;
                    var caseSensitiveDestination = !Config.IsDestinationCaseInsensitive;
                    if (item.CaseSensitive != ColumnMappingCaseSensitiveType.Default) {
                        caseSensitiveSource = item.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive ||
                            item.CaseSensitive == ColumnMappingCaseSensitiveType.DestinationInsensitive;

                        caseSensitiveDestination = item.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive ||
                                                   item.CaseSensitive == ColumnMappingCaseSensitiveType.SourceInsensitive;

                    }

                    columnMapping.IsSourceCaseSensitive = caseSensitiveSource;
                    columnMapping.IsCaseSensitive = caseSensitiveDestination;

                    if (caseSensitiveSource)
                        Config.SourceCaseSensitiveMappings.Add(columnMapping);
                    else
                        Config.SourceCaseInsensitiveMappings.Add(columnMapping);

                    if (caseSensitiveDestination)
                        Config.DestinationCaseSensitiveMappings.Add(columnMapping);
                    else
                        Config.DestinationCaseInsensitiveMappings.Add(columnMapping);
                }

                isValid = true;
            }
            catch (Exception ex) {
                throw new Exception("An error occured while resolving column mapping. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Gets the columns to audit for deletion.
        /// </summary>
        private void BuildDeleteAuditColumns() {
            switch (AuditMode) {
                case AuditModeType.IncludeAll when CollectAudit:
                    using (var enumerator = Config.Table.Columns.GetEnumerator())
                    {
                        while (enumerator.MoveNext()) {
                            var column = enumerator.Current;
                            if (Config.AuditExcludeMappings.Exists(col => col.Column.Name == column.Name))
                                continue;

                            Config.DeletedColumns.Add(new ColumnMapping2 { Column = column, ColumnName = column.Name, DestinationName = column.TypeName, MappingDirection = ColumnMappingDirectionType.None, StagingName = Executor.QualifyTableName(column.Name + "_zzzdeleted"), UdtName = column.UdtName });
                        }
                        break;
                    }
                default:
                    foreach (var item in Config.AuditIncludeMappings)
                        Config.DeletedColumns.Add(new ColumnMapping2 { Column = item.Column, ColumnName = item.ColumnName, DestinationName = item.DestinationName, MappingDirection = ColumnMappingDirectionType.None, StagingName = Executor.QualifyTableName(item.Column.Name + "_zzzdeleted"), UdtName = item.UdtName});
                    break;
            }
        }

        /// <summary>
        /// Gets the columns to audit for inserting.
        /// </summary>
        private void BuildInsertAuditColumns() {
            switch (AuditMode) {
                case AuditModeType.IncludeAll when CollectAudit:
                    using (var enumerator = Config.Table.Columns.GetEnumerator())
                    {
                        while (enumerator.MoveNext()) {
                            var column = enumerator.Current;
                            if (Config.AuditExcludeMappings.Exists(col => col.Column.Name == column.Name))
                                continue;

                            Config.InsertedColumns.Add(new ColumnMapping2 { Column = column, ColumnName = column.Name, DestinationName = column.TypeName, MappingDirection = ColumnMappingDirectionType.None, StagingName = Executor.QualifyTableName(column.Name + "_zzzinserted"), IsPrimaryKey = column.IsIdentity });
                        }
                        break;
                    }
                default:
                    if (CollectAudit) {
                        var columns = Config.AuditIncludeMappings.Union(Config.OutputColumns).Distinct().ToList();

                        foreach (var columnName in columns.Select(item => item.Column.Name).Distinct().ToList())
                            Config.InsertedColumns.Add(new ColumnMapping2 { Column = columns.First(item => item.Column.Name == columnName).Column, ColumnName = columnName, DestinationName = Executor.QualifyTableName(columnName), MappingDirection = ColumnMappingDirectionType.None, StagingName = Executor.QualifyTableName(columnName + "_zzzinserted") });
                    }
                    else {
                        foreach (var item in Config.OutputColumns) Config.InsertedColumns.Add(new ColumnMapping2 { Column = item.Column, ColumnName = item.Column.Name, DestinationName = Executor.QualifyTableName(item.Column.Name), MappingDirection = ColumnMappingDirectionType.None, StagingName = Executor.QualifyTableName(item.Column.Name + "_zzzinserted"), IsPrimaryKey = item.IsPrimaryKey });
                    }
                    break;
            }
        }

        /// <summary>
        /// Collects the input, primary key and formula columns.
        /// </summary>
        private void CollectKeyColumns() {
            foreach (var item in Config.InputMappings) {
                Config.StagingColumns.Add(item);
            }

            foreach (var item in Config.PrimaryKeys) {
                if (!Config.StagingColumns.Contains(item)) {
                    Config.StagingColumns.Add(item);
                }
            }

            foreach (var item in Config.FormulaColumns) {
                Config.StagingColumns.Add(item);
            }
        }

        /// <summary>
        /// Collects the primary key and concurrency columns.
        /// </summary>
        private void CollectUpdateColumns() {
            foreach (var item in Config.PrimaryKeys) {
                Config.KeyStagingColumns.Add(item);
            }

            foreach (var item in Config.ConcurrencyColumns) {
                Config.KeyStagingColumns.Add(item);
            }
        }

        /// <summary>
        /// Autotruncate the value if destination column has a length.
        /// </summary>
        private void ApplyAutoTruncate() {
            if (AutoTruncate) {
                foreach (var item in Config.InputMappings) {

                    item.AutoTruncate = true;

                    if (item.Source == null || item.Column == null) continue;

                    switch ((SqlDbType)item.Column.DefaultValue) {
                        case SqlDbType.Char:
                        case SqlDbType.VarChar:
                        {
                            item.Source.TrimString = true;
                            item.Source.MaxLength = item.Column.Scale;
                            break;
                            
                        }
                        case SqlDbType.NChar:
                        case SqlDbType.NVarChar:
                        {
                            item.Source.TrimString = true;
                            item.Source.MaxLength = item.Column.Scale / 2;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the input columns that require a value on insert.
        /// </summary>
        private void CollectInsertColumns() {
            foreach (var item in Config.InputMappings) {
                if (item.IsPrimaryKey && !_allowUpdatePrimaryKeys) continue;

                if (item.Column.IsNullable) continue;

                if (item.IsIdentity) continue;

                Config.UpdateColumns.Add(item);
            }
        }

        /// <summary>
        /// Ensure the ColumnPrimaryKeyNames are mapped.
        /// </summary>
        private void ResolvePrimaryKeyColumns() {
            var isValid = false;

            try {
                foreach (var item in ColumnPrimaryKeyNames) {
                    var columnName = item;

                    if (columnNameMap != null && columnNameMap.ContainsKey(columnName))
                        columnName = columnNameMap[columnName];

                    var expr = Config.DataSource.CreateAccessor(item);
                    var column = ResolveColumn(columnName, !Config.IsDestinationCaseInsensitive, AllowFallback, false);

                    var found = false;
                    foreach (var columnMapping in Config.InputMappings)
                        if (columnMapping.Column == column && columnMapping.Source.ToString() == expr.ToString()) {
                            found = true;

                            if (columnMapping.IsPrimaryKey)
                                break;

                            columnMapping.IsPrimaryKey = true;
                            Config.PrimaryKeys.Add(columnMapping);
                            break;
                        }

                    if (found) continue;

                    var columnMap = new ColumnMapping2 { Source = expr, Column = column, MappingDirection = ColumnMappingDirectionType.None };
                    columnMap.ColumnName = columnMap.Column.Name;
                    columnMap.DestinationName = columnMap.Column.TypeName;
                    columnMap.StagingName = columnMap.DestinationName;
                    columnMap.UdtName = columnMap.Column.UdtName;

                    Config.AllMappings.Add(columnMap);
                    Config.InputMappings.Add(columnMap);
                    Config.PrimaryKeys.Add(columnMap);
                }

                isValid = true;
            }
            catch (Exception ex) {
                throw new Exception("An error occured while resolving ColumnPrimaryKey expression. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Returns True if direct insert is enabled.
        /// </summary>
        /// <returns>Returns True if direct insert is enabled; Otherwise False.</returns>
        private bool IsDirectInsertEnabled() {
            return UseDirectInsert;
        }

        /// <summary>
        /// Returns False, the feature is not supported.
        /// </summary>
        /// <returns>Always False.</returns>
        private bool IsUnsupportedFeature() {
            return false;
        }

        /// <summary>
        /// Returns True if the resolved connection string is set.
        /// </summary>
        /// <returns>Returns True if the resolved connection string is set; Otherwise False.</returns>
        private bool HasConnectionString() {
            return !string.IsNullOrEmpty(Config.ConnectionString);
        }

        /// <summary>
        /// Returns the _useParallel value.
        /// </summary>
        /// <returns>Returns True if _useParallel is set; Otherwise False.</returns>
        private bool IsParallelUsed() {
            return _useParallel;
        }

        /// <summary>
        /// Returns True if a connection is given.
        /// </summary>
        /// <returns>Returns True if a connection is given; Otherwise False.</returns>
        private bool HasConnection() {
            return connection != null;
        }

        /// <summary>
        /// Returns True if an ConnectionStringName is given.
        /// </summary>
        /// <returns>Returns True if an ConnectionStringName is given; Otherwise False.</returns>
        private bool HasConnectionStringName() {
            return !string.IsNullOrEmpty(_connectionName);
        }

        /// <summary>
        /// Returns True if ConnectionStringName is not null and the ConnectionStringName resolved to a provider.
        /// </summary>
        /// <returns>Returns True if ConnectionStringName is not null and the ConnectionStringName resolved to a provider;</returns>
        private bool HasConnectionProvider() {
            return
                !string.IsNullOrEmpty(
                    System.Configuration.ConfigurationManager.ConnectionStrings[_connectionName].ProviderName);
        }

        /// <summary>
        /// Returns true if the provider is defined.
        /// </summary>
        /// <returns>Returns True if the provider is defined; Otherwise False.</returns>
        private bool HasProvider() {
            return Provider != ProviderType.None;
        }

        /// <summary>
        /// Resolve the ConnectionStringName into a ConnectionString.
        /// </summary>
        private void LoadConnectionString() {
            Config.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings[_connectionName].ConnectionString;
        }
    }
}
