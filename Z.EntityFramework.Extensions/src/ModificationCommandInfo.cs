/*
 * Plain data holder for one modification command: table and schema names, command tree, columns as
 * a list and by-name map, int-keyed set clauses, values and a status byte.
 */
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;

internal class ModificationCommandInfo
{
    public object Key;
    public List<KeyValuePair<int, DbSetClause>> SetClauses;
    public List<EdmProperty> Columns;
    public Dictionary<string, EdmProperty> ColumnMap;
    public byte StatusFlags;
    public List<KeyValuePair<string, object>> Values;
    public string Table;
    public DbModificationCommandTree CommandTree;
    public string SchemaName;
    public object Tag;
}
