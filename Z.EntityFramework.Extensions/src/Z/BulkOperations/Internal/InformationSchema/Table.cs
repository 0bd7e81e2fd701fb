/*
 * Holds schema facts about one database table: columns with name lookups, indexes and primary key,
 * identity column, trigger flags and server product version. ColumnsByName matches names exactly,
 * while ColumnsByNameIgnoreCase and ColumnNameSet ignore case. IsLegacyVersion derives a flag from
 * ProductVersion once and caches it.
 */
using System;
using System.Collections.Generic;

namespace Z.BulkOperations.Internal.InformationSchema
{
    internal class Table
    {
        internal ColumnInfo Identity;
        public List<IndexInfo> Indexes;
        internal string Name;
        public IndexInfo PrimaryKey;
        internal string ProductVersion;
        internal bool? LegacyVersionCache;
        internal bool HasUpdateTrigger;
        internal bool HasInsertTrigger;
        internal bool HasDeleteTrigger;
        internal bool HasUserDefinedType;
        internal bool IsDisabled;
        public string Schema;
        public object Definition;
        internal List<ColumnInfo> Columns = new List<ColumnInfo>();
        internal Dictionary<string, ColumnInfo> ColumnsByName = new Dictionary<string, ColumnInfo>();
        internal Dictionary<string, ColumnInfo> ColumnsByNameIgnoreCase = new Dictionary<string, ColumnInfo>(StringComparer.OrdinalIgnoreCase);
        internal HashSet<string> ColumnNameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal List<ColumnInfo> PrimaryKeyColumns = new List<ColumnInfo>();
        internal bool IsLegacyVersion
        {
            get
            {
                // Computed only on first read. A version containing " Azure " is parsed from the
                // text after its first hyphen up to the next dot, e.g. "x Azure y - 11.0.2" gives
                // 11, which is below 12 and so legacy. A missing hyphen or a non-numeric part
                // lands in the catch and counts as not legacy, as does any version without " Azure
                // ".
                if(LegacyVersionCache == null)
                {
                    LegacyVersionCache = false;

                    if(ProductVersion != null && ProductVersion.Contains(" Azure "))
                    {
                        try
                        {
                            if(Convert.ToInt32(ProductVersion.Split('-')[1].Split('.')[0].Trim()) < 12)
                            {
                                LegacyVersionCache = true;
                            }
                        }
                        catch(Exception)
                        {
                            LegacyVersionCache = false;
                        }
                    }
                }

                return LegacyVersionCache.Value;
            }
        }
    }
}
