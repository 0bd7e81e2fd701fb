using Z.BulkOperations;

/// <summary>
/// One column mapping of a bulk operation once it is resolved: the user's mapping (if any), the
/// destination column it binds to, how its value is read from the source and the names used in
/// the generated SQL.
/// </summary>
internal class ColumnMapping2
{
    /// <summary>The user's mapping this one was made from; null for mappings made by the operation.</summary>
    public ColumnMapping Mapping;

    /// <summary>The destination column.</summary>
    public ColumnInfo Column;

    /// <summary>The destination column name, unquoted.</summary>
    public string ColumnName;

    /// <summary>The destination column name, quoted for the provider.</summary>
    public string DestinationName;

    /// <summary>The column name in the staging table or the output alias.</summary>
    public string StagingName;

    public string UdtName;

    public ColumnMappingDirectionType MappingDirection;

    /// <summary>Reads (and writes back) the value of this column on a source item.</summary>
    public ColumnDbType Source;

    public bool IsPrimaryKey;

    public bool IsIdentity;

    public bool IsOptional;

    /// <summary>True when the source name of this mapping is matched case-sensitively.</summary>
    public bool IsSourceCaseSensitive;

    /// <summary>True when the destination name of this mapping is matched case-sensitively.</summary>
    public bool IsCaseSensitive;

    /// <summary>True when string values are cut to the destination length.</summary>
    public bool AutoTruncate;

    /// <summary>The row index column added by the operation to match source rows.</summary>
    public bool IsRowIndex;

    public bool IsByName;

    public bool IsByIndexerName;

    public bool IsIgnoredOnInsert;

    public bool IsIgnoredOnUpdate;

    public bool IsIgnoredOnMergeInsert;

    public bool IsIgnoredOnMergeUpdate;

    public bool IsIgnoredOnSynchronizeInsert;

    public bool IsIgnoredOnSynchronizeUpdate;

    public bool CoalesceOnMergeUpdate;

    public bool CoalesceDestinationOnMergeUpdate;

    /// <summary>The position of this key column in the table's unique index.</summary>
    public int IndexOrdinal = -1;
}
