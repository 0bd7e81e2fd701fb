using System.Collections.Generic;
using System.Data;
using System.Linq;

/// <summary>SQL Server type codes and DataRow selection used by the engine.</summary>
internal static class SqlTypeMapper
{
    /// <summary>The rows of a table in the given state, in table order.</summary>
    public static IEnumerable<DataRow> GetRowsByState(DataTable table, DataRowState state)
    {
        // The filter is deferred, so each row is judged by its state when the sequence is
        // enumerated, not when this is called. An empty table yields an empty sequence.
        return Enumerable.Cast<DataRow>(table.Rows).Where(row => row.RowState == state);
    }

    /// <summary>The SqlDbType of a sys.types system_type_id.</summary>
    public static SqlDbType FromSystemTypeId(int systemTypeId)
    {
        switch (systemTypeId)
        {
            case 34: return SqlDbType.Image;
            case 35: return SqlDbType.Text;
            case 36: return SqlDbType.UniqueIdentifier;
            case 40: return SqlDbType.Date;
            case 41: return SqlDbType.Time;
            case 42: return SqlDbType.DateTime2;
            case 43: return SqlDbType.DateTimeOffset;
            case 48: return SqlDbType.TinyInt;
            case 52: return SqlDbType.SmallInt;
            case 56: return SqlDbType.Int;
            case 58: return SqlDbType.SmallDateTime;
            case 59: return SqlDbType.Real;
            case 60: return SqlDbType.Money;
            case 61: return SqlDbType.DateTime;
            case 62: return SqlDbType.Float;
            case 98: return SqlDbType.Variant;
            case 99: return SqlDbType.NText;
            case 104: return SqlDbType.Bit;
            // Two ids share Decimal, so a Decimal result cannot be mapped back to one id.
            case 106:
            case 108: return SqlDbType.Decimal;
            case 122: return SqlDbType.SmallMoney;
            case 127: return SqlDbType.BigInt;
            case 165: return SqlDbType.VarBinary;
            case 167: return SqlDbType.VarChar;
            case 173: return SqlDbType.Binary;
            case 175: return SqlDbType.Char;
            case 189: return SqlDbType.Timestamp;
            case 231: return SqlDbType.NVarChar;
            case 239: return SqlDbType.NChar;
            case 240: return SqlDbType.Udt;
            case 241: return SqlDbType.Xml;
            // Any unlisted id, including a negative one, returns Variant, the same value as 98, so
            // a Variant result does not tell a listed id from an unknown one.
            default: return SqlDbType.Variant;
        }
    }
}
