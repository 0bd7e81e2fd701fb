/*
 * One index's name, column names, and unique and primary-key flags.
 */
using System.Collections.Generic;

internal class IndexInfo
{
    public List<string> ColumnNames;
    public bool IsUnique;
    public bool IsPrimaryKey;
    public string Name;
}
