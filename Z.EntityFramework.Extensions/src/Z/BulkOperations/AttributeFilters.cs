using System.Linq;

namespace Z.BulkOperations
{
    /// <summary>The predicates the operation passes to Where/Any/All/ForEach over its mappings.</summary>
    internal class AttributeFilters
    {
        public static readonly AttributeFilters Instance = new AttributeFilters();

        /// <summary>A Column attribute, read for its Name, on an enum field.</summary>
        public bool IsFieldNameAttribute(object attribute)
        {
            return attribute.GetType().Name == "ColumnAttribute";
        }

        /// <summary>A Table attribute, read for its Name, on a type.</summary>
        public bool IsTypeNameAttribute(object attribute)
        {
            return attribute.GetType().Name == "TableAttribute";
        }

        /// <summary>A mapping whose value is read back after the statement.</summary>
        public bool IsValidColumn(ColumnMapping2 mapping)
        {
            return IsOutput(mapping);
        }

        public bool GetMappedFlag(ColumnMapping2 mapping)
        {
            return IsOutput(mapping);
        }

        public bool GetMappedFlagAlt(ColumnMapping2 mapping)
        {
            return IsOutput(mapping);
        }

        public ColumnInfo GetColumn(ColumnMapping2 mapping)
        {
            return mapping.Column;
        }

        /// <summary>A table column that the database fills itself.</summary>
        public bool GetColumnFlag(ColumnInfo column)
        {
            return column.IsIdentity;
        }

        public bool GetColumnFlagAlt(ColumnInfo column)
        {
            return column.IsIdentity;
        }

        public bool GetPendingFlag(ColumnMapping2 mapping)
        {
            return mapping.IsPrimaryKey;
        }

        public void SetPendingFlag(ColumnMapping2 mapping)
        {
            mapping.IsPrimaryKey = true;
        }

        public bool GetSkipFlag(ColumnMapping2 mapping)
        {
            return mapping.IsIdentity;
        }

        public bool HasIndex(ColumnMapping2 mapping)
        {
            return mapping.IndexOrdinal != -1;
        }

        private static bool IsOutput(ColumnMapping2 mapping)
        {
            return mapping.MappingDirection == ColumnMappingDirectionType.Output
                || mapping.MappingDirection == ColumnMappingDirectionType.InputOutput
                || mapping.MappingDirection == ColumnMappingDirectionType.FormulaOutput;
        }
    }

    /// <summary>Matches the mapping that reads the member of Accessor.</summary>
    internal class MemberMatcher
    {
        public ValueAccessor Accessor;

        public bool Matches(ColumnMapping2 mapping)
        {
            return mapping.Source != null && mapping.Source.ToString() == Accessor.ToString();
        }
    }

    /// <summary>Matches the mapping of the index column named PropertyNameText.</summary>
    internal class OrdinalMapping
    {
        public string PropertyNameText;

        public bool MatchesPropertyName(ColumnMapping2 mapping)
        {
            return mapping.ColumnName == PropertyNameText;
        }
    }

    /// <summary>True for a mapping that is not bound to ExcludedColumn.</summary>
    internal class ExcludeColumnFilter
    {
        public ColumnInfo ExcludedColumn;

        public bool IsNotExcludedColumn(ColumnMapping2 mapping)
        {
            return mapping.Column != ExcludedColumn;
        }
    }

    /// <summary>True for a mapping that is not bound to ExcludedOtherColumn.</summary>
    internal class ColumnLookup
    {
        public ColumnInfo ExcludedOtherColumn;

        public bool IsNotOtherColumn(ColumnMapping2 mapping)
        {
            return mapping.Column != ExcludedOtherColumn;
        }
    }
}
