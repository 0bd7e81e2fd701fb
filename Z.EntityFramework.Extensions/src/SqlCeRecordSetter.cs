/*
 * Writes a field of a SQL Server Compact SqlCeUpdatableRecord through an IDataRecord reference. On
 * the first call it compiles a delegate that casts the record and calls SetValue(int, object), and
 * every later call reuses that delegate.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using Z.BulkOperations.Internal;

internal class SqlCeRecordSetter
{
    #region Reflection

    private static Action<IDataRecord, int, object> _setValue;

    public static void SetSqlCeRecordValue(IDataRecord record, int fieldIndex, object value)
    {
        if (_setValue == null)
        {
            var sqlCeUpdatableRecordType = AssemblyLocator.SqlServerCeAssembly()
                // ReSharper disable once PossibleNullReferenceException
                .GetType("System.Data.SqlServerCe.SqlCeUpdatableRecord");

            // SetValue is found on the first record's runtime type. Because of the cast to
            // SqlCeUpdatableRecord, every record passed later must be of that type or
            // InvalidCastException follows. fieldIndex is passed through without checks.
            var setValueMethodInfo = record.GetType().GetMethodCore("SetValue", typeof(int), typeof(object));

            var paramRecord = Expression.Parameter(typeof(IDataRecord));
            var typedRecord = Expression.Convert(paramRecord, sqlCeUpdatableRecordType);
            var paramFieldIndex = Expression.Parameter(typeof(int));
            var paramValue = Expression.Parameter(typeof(object));

            _setValue = Expression.Lambda<Action<IDataRecord, int, object>>(
                Expression.Call(typedRecord, setValueMethodInfo, paramFieldIndex, paramValue),
                paramRecord, paramFieldIndex, paramValue).Compile();
        }
        _setValue(record, fieldIndex, value);
    }

    #endregion
}
