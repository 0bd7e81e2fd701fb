using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using Z.BulkOperations;
using Z.BulkOperations.Internal.InformationSchema;

/// <summary>
/// What one execution of a bulk operation resolves before it runs: the source, the destination
/// table and its schema, the batch settings, and the column mappings sorted into the lists that
/// the SQL builders and executors read.
/// </summary>
internal class MappingContext
{
    /// <summary>The source items, as a cursor.</summary>
    public EntityBatch DataSource;

    public string DestinationTableName;

    /// <summary>The connection string to use when no connection was given.</summary>
    public string ConnectionString;

    /// <summary>The destination table schema.</summary>
    public Table Table;

    /// <summary>The cache key of the destination table schema.</summary>
    public string Key;

    public bool IsSourceCaseInsensitive;

    public bool IsDestinationCaseInsensitive;

    /// <summary>The number of rows sent per batch.</summary>
    public int BatchSize;

    /// <summary>The number of rows bound in the current array-bound command.</summary>
    public int BatchCount;

    public int CommandTimeout;

    public int BulkCopyTimeout;

    /// <summary>The staging tables created and not yet dropped in this run (name → name).</summary>
    public ConcurrentDictionary<string, string> TemporaryTables = new ConcurrentDictionary<string, string>();

    /// <summary>True when a concurrency column is mapped.</summary>
    public bool CheckConcurrency;

    public IndexInfo UniqueIndex;

    /// <summary>True to give the staging table a primary key on its row index.</summary>
    public bool UseClusteredTempTable;

    /// <summary>True to stage the rows in a table variable rather than a temporary table.</summary>
    public bool UseTableVariable;

    // The values a statement returns go through an output table when the destination has a
    // trigger for that action (the schema reader keeps the insert, update and delete trigger flags
    // in Table.HasInsertTrigger, HasUpdateTrigger and HasDeleteTrigger).
    public bool UseOutputTableForInsert
    {
        get { return Table != null && Table.HasInsertTrigger; }
    }

    public bool UseOutputTableForUpdate
    {
        get { return Table != null && Table.HasUpdateTrigger; }
    }

    public bool UseOutputTableForDelete
    {
        get { return Table != null && Table.HasDeleteTrigger; }
    }

    public bool HasSelectOutput;

    public List<ColumnInfo> SelectOutputColumns;

    /// <summary>DataTable columns made writable for the run; made read-only again after it.</summary>
    public List<DataColumn> DataColumnReadOnly = new List<DataColumn>();

    /// <summary>The user's mappings, before they are resolved.</summary>
    public List<ColumnMapping> CustomPropertyMappings = new List<ColumnMapping>();

    /// <summary>Every resolved mapping.</summary>
    public List<ColumnMapping2> AllMappings = new List<ColumnMapping2>();

    /// <summary>Mappings whose value is sent to the database (Input, InputOutput).</summary>
    public List<ColumnMapping2> InputMappings = new List<ColumnMapping2>();

    /// <summary>Mappings whose value is read back (Output, InputOutput, FormulaOutput).</summary>
    public List<ColumnMapping2> OutputColumns = new List<ColumnMapping2>();

    /// <summary>Mappings whose value is a formula (Formula, FormulaOutput).</summary>
    public List<ColumnMapping2> FormulaColumns = new List<ColumnMapping2>();

    public List<ColumnMapping2> PrimaryKeys = new List<ColumnMapping2>();

    public List<ColumnMapping2> ConcurrencyColumns = new List<ColumnMapping2>();

    public List<ColumnMapping2> ColumnMappingsSynchronizeDeleteKeys = new List<ColumnMapping2>();

    // How the source value of each user mapping is given.
    public List<ColumnMapping2> SourceNameMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> SourceOrdinalMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> SourceExpressionMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> SourceValueMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> SourceFactoryMappings = new List<ColumnMapping2>();

    // How the destination column of each user mapping is given.
    public List<ColumnMapping2> ColumnMappingsAutoMatch = new List<ColumnMapping2>();
    public List<ColumnMapping2> ColumnMappingsByOrdinal = new List<ColumnMapping2>();
    public List<ColumnMapping2> ColumnMappingsByExpression = new List<ColumnMapping2>();

    public List<ColumnMapping2> AuditExcludeMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> AuditIncludeMappings = new List<ColumnMapping2>();

    public List<ColumnMapping2> SourceCaseSensitiveMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> SourceCaseInsensitiveMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> DestinationCaseSensitiveMappings = new List<ColumnMapping2>();
    public List<ColumnMapping2> DestinationCaseInsensitiveMappings = new List<ColumnMapping2>();

    /// <summary>Input mappings that are not identity columns.</summary>
    public List<ColumnMapping2> InsertColumns = new List<ColumnMapping2>();

    /// <summary>Every input mapping, identity columns included.</summary>
    public List<ColumnMapping2> AllInsertColumns = new List<ColumnMapping2>();

    /// <summary>Input mappings that an update sets: no identity, and no key unless keys may be updated.</summary>
    public List<ColumnMapping2> UpdateColumns = new List<ColumnMapping2>();

    /// <summary>The columns of the staging table: input, key and formula mappings.</summary>
    public List<ColumnMapping2> StagingColumns = new List<ColumnMapping2>();

    /// <summary>The staging columns of a delete: key and concurrency mappings.</summary>
    public List<ColumnMapping2> KeyStagingColumns = new List<ColumnMapping2>();

    /// <summary>The old values read back (audit), named column_zzzdeleted.</summary>
    public List<ColumnMapping2> DeletedColumns = new List<ColumnMapping2>();

    /// <summary>The new values read back (audit and output), named column_zzzinserted.</summary>
    public List<ColumnMapping2> InsertedColumns = new List<ColumnMapping2>();

    public List<ColumnMapping2> ByNameMappings = new List<ColumnMapping2>();

    /// <summary>AutoMap mappings whose value goes through AutoMapValueFactory.</summary>
    public List<ColumnMapping2> ValueConverterMappings = new List<ColumnMapping2>();

    /// <summary>The columns of MergeMatchedAndConditionExpression.</summary>
    public List<ColumnMapping2> MergeMatchColumns = new List<ColumnMapping2>();

    /// <summary>The columns of MergeMatchedAndOneNotConditionExpression.</summary>
    public List<ColumnMapping2> MergeChangedColumns = new List<ColumnMapping2>();
}
