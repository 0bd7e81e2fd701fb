using System;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace Z.BulkOperations
{
    /// <summary>The direction of a column mapping.</summary>
    public enum ColumnMappingDirectionType
    {
        Input = 0,
        Output = 1,
        InputOutput = 2,
        None = 3,
        Formula = 4,
        FormulaOutput = 5
    }

    /// <summary>How a column mapping formula is applied.</summary>
    public enum ColumnMappingFormulaType
    {
        None = 0,
        IsNull = 1,
        IgnoreNull = 2,
        UpdateIfNotNull = 3,
        MergeUpdateUseCoalesce = 4
    }

    /// <summary>The case sensitivity of one column mapping.</summary>
    public enum ColumnMappingCaseSensitiveType
    {
        Default = 0,
        Sensitive = 1,
        Insensitive = 2,
        SourceInsensitive = 3,
        DestinationInsensitive = 4
    }

    /// <summary>Whether a column is audited.</summary>
    public enum ColumnMappingAuditModeType
    {
        Default = 0,
        Include = 1,
        Exclude = 2
    }

    /// <summary>The case sensitivity of all column names of an operation.</summary>
    public enum CaseSensitiveType
    {
        Sensitive = 0,
        Insensitive = 1,
        SourceInsensitive = 2,
        DestinationInsensitive = 3
    }

    /// <summary>How columns are mapped when no mapping is given; by name unless set.</summary>
    public enum AutoMapType
    {
        ByName = 0,
        ByOrdinal = 1,
        ByIndexerName = 2,
        None = 3
    }

    /// <summary>Which columns are audited.</summary>
    public enum AuditModeType
    {
        IncludeAll = 0,
        ExcludeAll = 1
    }

    /// <summary>The action of an audit entry.</summary>
    public enum AuditActionType
    {
        Insert = 0,
        Update = 1,
        Delete = 2
    }

    /// <summary>The kind of a bulk operation.</summary>
    internal enum BulkOperationActionType
    {
        None = 0,
        Insert = 1,
        Update = 2,
        Delete = 3,
        Merge = 4,
        Synchronize = 5,
        DeleteFromQuery = 6,
        UpdateFromQuery = 7
    }

    /// <summary>One row changed by a bulk operation with auditing on.</summary>
    public class AuditEntry
    {
        public AuditActionType Action { get; set; }
        public DateTime Date { get; set; }
        public string TableName { get; set; }
        public List<AuditEntryItem> Values { get; set; }
    }

    /// <summary>The old and new value of one column of an audited row.</summary>
    public class AuditEntryItem
    {
        public string ColumnName { get; set; }
        public object OldValue { get; set; }
        public object NewValue { get; set; }
    }

    /// <summary>Global settings shared by every bulk operation.</summary>
    public static class BulkOperationManager
    {
        /// <summary>Runs on each new BulkOperation, to set defaults.</summary>
        public static Action<BulkOperation> BulkOperationBuilder;

        /// <summary>Runs on each new ColumnMapping, to set defaults.</summary>
        public static Action<ColumnMapping> ColumnMappingBuilder;

        /// <summary>The cache of table schemas and compiled mappers.</summary>
        public static ObjectCache Cache = MemoryCache.Default;

        /// <summary>Information about a provider the library does not detect by itself.</summary>
        public static CustomProvider CustomProvider;

        /// <summary>True to always read output values with a SELECT rather than an OUTPUT clause.</summary>
        public static bool ForceSelectOutput;

        /// <summary>True to check for triggers on the destination table before using OUTPUT.</summary>
        public static bool ForceTriggerResolution;

        /// <summary>True to bind arrays on Oracle.</summary>
        public static bool UseOracleArray;

        /// <summary>Connection strings on which the OUTPUT clause was refused.</summary>
        internal static HashSet<string> RestrictedConnectionStrings = new HashSet<string>();
    }
}
