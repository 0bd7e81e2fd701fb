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

                foreach (var item in Config.gnk) {
                    var direction = item.gli;

                    if (direction == ColumnMappingDirectionType.Output && names.Contains(item.glh))
                        throw new Exception($"The following destination column is mapped more than once: '{item.glh}'.");

                    names.Add(item.glh);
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
            foreach (var item in Config.gnk) {
                if (item.gli == ColumnMappingDirectionType.Formula) continue;

                if (item.glf != null) continue;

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
                var count = Config.gns.guy.Count;

                foreach (var item in Config.gmp) {
                    if (item.glc.DestinationOrdinalValue < 0 || item.glc.DestinationOrdinalValue >= count)
                        throw new Exception($"The destination ordinal: '{item.glc.DestinationOrdinalValue}' is out of range. The ordinal value must be between 0 and '{count - 1}.");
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
            return Config.gnc.Count > 0;
        }

        /// <summary>
        /// Returns True if the user mapped a source column using a column name.
        /// </summary>
        /// <returns>Returns True if the user mapped a source column using a column name; Otherwise False.</returns>
        private bool HasNameColumns() {
            return Config.gnd.Count > 0;
        }

        /// <summary>
        /// Returns True if the user mapped a source column using an ordinal.
        /// </summary>
        /// <returns>Returns True if the user mapped a source column using an ordinal; Otherwise False.</returns>
        private bool HasOrdinalColumns() {
            return Config.gne.Count > 0;
        }

        /// <summary>
        /// Returns True if the user mapped a source column using a constant value.
        /// </summary>
        /// <returns>Returns True if the user mapped a source column using a constant value; Otherwise False.</returns>
        private bool HasConstantColumns() {
            return Config.gnf.Count > 0;
        }

        /// <summary>
        /// Returns True if the user mapped a source column using a value factory.
        /// </summary>
        /// <returns>Returns True if the user mapped a source column using a value factory; Otherwise False.</returns>
        private bool HasValueFactoryColumns() {
            return Config.gng.Count > 0;
        }

        /// <summary>
        /// Returns True if the source is a data table, a data reader or a list of data rows that is not flagged.
        /// </summary>
        /// <returns>Returns True if the source data exposes its columns by name; Otherwise False.</returns>
        private bool IsTableOrReaderSource() {
            if (Config.gmg is DataTableSource || Config.gmg is DataReaderSource)
                return true;

            if (Config.gmg is DataRowSource)
                return !Config.gmg.IsStreaming;

            return false;
        }

        /// <summary>
        /// Returns a list of all source name.
        /// </summary>
        /// <returns>A list of all source name.</returns>
        private List<string> GetSourceColumnNames2() {
            var names = new List<string>();

            switch (Config.gmg) {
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
                foreach (var item in Config.gnc) {
                    var expr = ExpressionHelper2.zq(item.glc.SourceLambda);
                    item.glo = Config.gmg.CreateAccessor(expr);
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
                var insensitiveAmbigeousNames = new HashSet<string>();

                foreach (var vcn in validColumnNames) {
                    if (sourceNames.ContainsKey(vcn))
                        ambiguousSourceNames.Add(vcn);
                    else
                        sourceNames.Add(vcn, vcn);

                    if (sensitiveSourceNames.ContainsKey(vcn))
                        insensitiveAmbigeousNames.Add(vcn);
                    else
                        sensitiveSourceNames.Add(vcn, vcn);
                }

                // Resolve the names.
                foreach (var item in Config.gnd) {
                    var column = item.glc.SourceNameValue;
                    columnName = column;

                    if (item.glc.SourceNameValue.StartsWith_InvariantCulture_Core("(?") ||
                        item.glc.SourceNameValue.StartsWith_InvariantCulture_Core("(??")) {
                        item.glo = new ValueAccessor(item.glc.SourceNameValue);
                        continue;
                    }

                    if (validColumnNames.Count == 0) {
                        if (item.glm)
                            item.glo = Config.gmg.CreateAccessor(column);
                        else
                            item.glo = Config.gmg.CreateAccessor("(?i:)" + column);

                        continue;
                    }

                    if (item.glm) {
                        if (sensitiveSourceNames.ContainsKey(column)) {
                            if (insensitiveAmbigeousNames.Contains(column))
                                throw new Exception("Duplicate Name");

                            item.glo = Config.gmg.CreateAccessor(column);
                        }
                        else
                            throw new Exception("Column not found");
                    }
                    else {
                        if (sourceNames.ContainsKey(column)) {
                            if (ambiguousSourceNames.Contains(column))
                                throw new Exception("Duplicate Name");

                            item.glo = Config.gmg.CreateAccessor(sourceNames[column]);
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
                foreach (var item in Config.gne)
                    item.glo = Config.gmg.GetIndexAccessor(item.glc.SourceOrdinal);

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
                foreach (var item in Config.gnf)
                    item.glo = new ConstantAccessor(item.glc.SourceValueObject);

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
                foreach (var item in Config.gng)
                    item.glo = new FuncAccessor(item.glc.SourceValueFactoryDelegate);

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
            foreach (var item in Config.gmr) {
                if (item.glo != null) continue;

                if (item.glc.SourceValueObject != null) continue;

                if (item.glc.SourceValueFactoryDelegate != null) continue;

                if (item.glc.FormulaInsertValue != null)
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
                var count = Config.gmg is DataTableSource tableSource
                    ? tableSource.Table.Columns.Count
                    : Config.gmg is DataReaderSource readerSource
                        ? readerSource.Reader.FieldCount
                        : Config.gmg is DataRowSource dataRows ? dataRows.TypedList[0].Table.Columns.Count : -1;

                foreach (var item in Config.gne) {
                    if (item.glc.SourceOrdinal < 0 || item.glc.SourceOrdinal >= count)
                        throw new Exception($"The source ordinal: '{item.glc.SourceOrdinal}' is out of range. The ordinal value must be between 0 and '{count - 1}.");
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
            return Config.gmu.Count > 0;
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
                    glo = new DefaultAccessor(),
                    glh = "DRALAVEL_INDEX",
                    gld = "DRALAVEL_INDEX",
                    glg = "\"DRALAVEL_INDEX\"",
                    gle = "DRALAVEL_INDEX",
                    glf = new ColumnInfo { UdtName = "DRALAVEL_INDEX", Name = "DRALAVEL_INDEX", Schema = "NUMBER(38)", DefaultValue = Provider == ProviderType.OracleDevArt ? 19 : 107 },
                    glp = true
                };
                Config.gnh.Add(oracleColumn);
                Config.gni.Add(oracleColumn);
                return;
            }

            object dbType = SqlDbType.Int;
            if (Provider2 == ProviderType.PostgreSql)
                dbType = 9;
            else if (Provider2 == ProviderType.PostgreSqlDevArt)
                dbType = 23;

            var indexColumn = new ColumnMapping2 {
                glo = new DefaultAccessor(),
                glh = "DRALAVEL_Index",
                gld = "DRALAVEL_Index",
                glg = "[DRALAVEL_Index]",
                glf = new ColumnInfo { Name = "DRALAVEL_Index", Schema = "int", DefaultValue = dbType },
                glp = true
            };
            Config.gnh.Add(indexColumn);
            Config.gni.Add(indexColumn);
        }

        /// <summary>
        /// Combines all column mapping sources in a list of all mapped columns.
        /// </summary>
        private void BuildColumnMappings() {
            var isValid = false;

            try {
                Config.gmu.AddRange(columnMappings.Select(m => m));

                if (DataItems != null)
                    Config.gmu.AddRange(DataItems.Cast<ColumnMapping>());

                if (ColumnMappings2 != null)
                    Config.gmu.AddRange(ColumnMappings2.Select(item => (ColumnMapping)item));

                if (MappedItems != null)
                    Config.gmu.AddRange(MappedItems.Select(item => (ColumnMapping)item));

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
            foreach (var item in Config.gmr) {
                if (!item.glf.IsNullable && !item.gln)
                    Config.gms.Add(item);

                Config.gmt.Add(item);
            }
        }

        /// <summary>
        /// Maps each column mapping to its source, destination, audit and direction lists.
        /// </summary>
        /// <exception cref="System.Exception">An error occured while resolving column mapping. See the inner exception for details.</exception>
        private void ClassifyColumnMappings() {
            var isValid = false;

            try {
                foreach (var item in Config.gmu) {
                    var columnMapping = new ColumnMapping2 { glc = item, gli = item.Direction, gll = item.IsPrimaryKey, glx = item.IsOptional };
                    Config.gnk.Add(columnMapping);

                    if (item.ConcurrencyFlag) {
                        Config.gnr = true;
                        Config.gnl.Add(columnMapping);

                        if (item.DirectionValue == ColumnMappingDirectionType.Input) {
                            Config.gmq.Add(columnMapping);
                            Config.gmv.Add(columnMapping);
                        }
                    }

                    if (!string.IsNullOrEmpty(item.SourceNameValue))
                        Config.gnd.Add(columnMapping);
                    else if (item.SourceOrdinalValue != -1)
                        Config.gne.Add(columnMapping);
                    else if (item.SourceLambda != null)
                        Config.gnc.Add(columnMapping);
                    else if (item.SourceValueObject != null)
                        Config.gnf.Add(columnMapping);
                    else if (item.SourceValueFactoryDelegate != null) Config.gng.Add(columnMapping);

                    if (!string.IsNullOrEmpty(item.DestinationNameValue))
                        Config.gmo.Add(columnMapping);
                    else if (item.DestinationOrdinalValue != -1)
                        Config.gmp.Add(columnMapping);
                    else if (item.DestinationLambda != null) Config.gmn.Add(columnMapping);

                    if (item.AuditModeValue == ColumnMappingAuditModeType.Exclude)
                        Config.gmj.Add(columnMapping);
                    else if (item.AuditModeValue == ColumnMappingAuditModeType.Include) Config.gmk.Add(columnMapping);

                    if (item.DirectionValue == ColumnMappingDirectionType.Input)
                        Config.gmr.Add(columnMapping);
                    else if (item.DirectionValue == ColumnMappingDirectionType.Output)
                        Config.gmv.Add(columnMapping);
                    else if (item.DirectionValue == ColumnMappingDirectionType.InputOutput) {
                        Config.gmr.Add(columnMapping);
                        Config.gmv.Add(columnMapping);
                    }
                    else if (item.DirectionValue == ColumnMappingDirectionType.Formula)
                        Config.gmq.Add(columnMapping);
                    else if (item.DirectionValue == ColumnMappingDirectionType.FormulaOutput) {
                        Config.gmq.Add(columnMapping);
                        Config.gmv.Add(columnMapping);
                    }

                    if (item.PrimaryKeyFlag)
                        Config.gmy.Add(columnMapping);
                    if (item.IdentityFlag)
                        columnMapping.gln = true;

                    var caseSensitiveSource = Config.gnu;
                    var caseSensitiveDestination = Config.gno;
                    if (item.CaseSensitive != ColumnMappingCaseSensitiveType.Default) {
                        caseSensitiveSource = item.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive ||
                            item.CaseSensitive == ColumnMappingCaseSensitiveType.DestinationInsensitive;

                        caseSensitiveDestination = item.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive ||
                                                   item.CaseSensitive == ColumnMappingCaseSensitiveType.SourceInsensitive;

                    }

                    columnMapping.glm = caseSensitiveSource;
                    columnMapping.glk = caseSensitiveDestination;

                    if (caseSensitiveSource)
                        Config.gnb.Add(columnMapping);
                    else
                        Config.gna.Add(columnMapping);

                    if (caseSensitiveDestination)
                        Config.gmm.Add(columnMapping);
                    else
                        Config.gml.Add(columnMapping);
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
                    using (var enumerator = Config.gns.guy.GetEnumerator())
                    {
                        while (enumerator.MoveNext()) {
                            var column = enumerator.Current;
                            if (Config.gmj.Exists(col => col.glf.Name == column.Name))
                                continue;

                            Config.gme.Add(new ColumnMapping2 { glf = column, glh = column.Name, glg = column.TypeName, gli = ColumnMappingDirectionType.None, gld = Executor.QualifyTableName(column.Name + "_zzzdeleted"), gle = column.UdtName });
                        }
                        break;
                    }
                default:
                    foreach (var item in Config.gmk)
                        Config.gme.Add(new ColumnMapping2 { glf = item.glf, glh = item.glh, glg = item.glg, gli = ColumnMappingDirectionType.None, gld = Executor.QualifyTableName(item.glf.Name + "_zzzdeleted"), gle = item.gle});
                    break;
            }
        }

        /// <summary>
        /// Gets the columns to audit for inserting.
        /// </summary>
        private void BuildInsertAuditColumns() {
            switch (AuditMode) {
                case AuditModeType.IncludeAll when CollectAudit:
                    using (var enumerator = Config.gns.guy.GetEnumerator())
                    {
                        while (enumerator.MoveNext()) {
                            var column = enumerator.Current;
                            if (Config.gmj.Exists(col => col.glf.Name == column.Name))
                                continue;

                            Config.gmf.Add(new ColumnMapping2 { glf = column, glh = column.Name, glg = column.TypeName, gli = ColumnMappingDirectionType.None, gld = Executor.QualifyTableName(column.Name + "_zzzinserted"), gly = column.IsIdentity });
                        }
                        break;
                    }
                default:
                    if (CollectAudit) {
                        var columns = Config.gmk.Union(Config.gmv).Distinct().ToList();

                        foreach (var columnName in columns.Select(item => item.glf.Name).Distinct().ToList())
                            Config.gmf.Add(new ColumnMapping2 { glf = columns.First(item => item.glf.Name == columnName).glf, glh = columnName, glg = Executor.QualifyTableName(columnName), gli = ColumnMappingDirectionType.None, gld = Executor.QualifyTableName(columnName + "_zzzinserted") });
                    }
                    else {
                        foreach (var item in Config.gmv) Config.gmf.Add(new ColumnMapping2 { glf = item.glf, glh = item.glf.Name, glg = Executor.QualifyTableName(item.glf.Name), gli = ColumnMappingDirectionType.None, gld = Executor.QualifyTableName(item.glf.Name + "_zzzinserted"), gly = item.gll });
                    }
                    break;
            }
        }

        /// <summary>
        /// Collects the input, primary key and formula columns.
        /// </summary>
        private void CollectKeyColumns() {
            foreach (var item in Config.gmr) {
                Config.gnh.Add(item);
            }

            foreach (var item in Config.gmy) {
                if (!Config.gnh.Contains(item)) {
                    Config.gnh.Add(item);
                }
            }

            foreach (var item in Config.gmq) {
                Config.gnh.Add(item);
            }
        }

        /// <summary>
        /// Collects the primary key and concurrency columns.
        /// </summary>
        private void CollectUpdateColumns() {
            foreach (var item in Config.gmy) {
                Config.gni.Add(item);
            }

            foreach (var item in Config.gnl) {
                Config.gni.Add(item);
            }
        }

        /// <summary>
        /// Autotruncate the value if destination column has a length.
        /// </summary>
        private void ApplyAutoTruncate() {
            if (AutoTruncate) {
                foreach (var item in Config.gmr) {

                    item.glw = true;

                    if (item.glo == null || item.glf == null) continue;

                    switch ((SqlDbType)item.glf.DefaultValue) {
                        case SqlDbType.Char:
                        case SqlDbType.VarChar:
                        {
                            item.glo.TrimString = true;
                            item.glo.MaxLength = item.glf.Scale;
                            break;
                            
                        }
                        case SqlDbType.NChar:
                        case SqlDbType.NVarChar:
                        {
                            item.glo.TrimString = true;
                            item.glo.MaxLength = item.glf.Scale / 2;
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
            foreach (var item in Config.gmr) {
                if (item.gll && !UseDefaultSchema) continue;

                if (item.glf.IsNullable) continue;

                if (item.gln) continue;

                Config.gnj.Add(item);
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

                    if (hmz != null && hmz.ContainsKey(columnName))
                        columnName = hmz[columnName];

                    var expr = Config.gmg.CreateAccessor(item);
                    var column = ResolveColumn(columnName, Config.gno, AllowFallback, false);

                    var found = false;
                    foreach (var columnMapping in Config.gmr)
                        if (columnMapping.glf == column && columnMapping.glo.ToString() == expr.ToString()) {
                            found = true;

                            if (columnMapping.gll)
                                break;

                            columnMapping.gll = true;
                            Config.gmy.Add(columnMapping);
                            break;
                        }

                    if (found) continue;

                    var columnMap = new ColumnMapping2 { glo = expr, glf = column, gli = ColumnMappingDirectionType.None };
                    columnMap.glh = columnMap.glf.Name;
                    columnMap.glg = columnMap.glf.TypeName;
                    columnMap.gld = columnMap.glg;
                    columnMap.gle = columnMap.glf.UdtName;

                    Config.gnk.Add(columnMap);
                    Config.gmr.Add(columnMap);
                    Config.gmy.Add(columnMap);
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
            return dns;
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
        private bool HasSchemaName() {
            return !string.IsNullOrEmpty(Config.gnn);
        }

        /// <summary>
        /// Returns the DisableMemoryConversion value.
        /// </summary>
        /// <returns>Returns True if DisableMemoryConversion is set; Otherwise False.</returns>
        private bool IsTransactionUsed() {
            return DisableMemoryConversion;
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
            return !string.IsNullOrEmpty(DatabaseName);
        }

        /// <summary>
        /// Returns True if ConnectionStringName is not null and the ConnectionStringName resolved to a provider.
        /// </summary>
        /// <returns>Returns True if ConnectionStringName is not null and the ConnectionStringName resolved to a provider;</returns>
        private bool HasConnectionProvider() {
            return
                !string.IsNullOrEmpty(
                    System.Configuration.ConfigurationManager.ConnectionStrings[DatabaseName].ProviderName);
        }

        /// <summary>
        /// Returns true if the provider is defined.
        /// </summary>
        /// <returns>Returns True if the provider is defined; Otherwise False.</returns>
        private bool HasProvider() {
            return Provider != ProviderType.Default;
        }

        /// <summary>
        /// Resolve the ConnectionStringName into a ConnectionString.
        /// </summary>
        private void LoadConnectionString() {
            Config.gnn = System.Configuration.ConfigurationManager.ConnectionStrings[DatabaseName].ConnectionString;
        }
    }
}
