using System;
using System.Data.Common;
using Z.BulkOperations;
using Z.BulkOperations.Internal;

/// <summary>
/// A class that build BulkOperation SQL Data parameter.
/// </summary>
internal class ParameterBinder : BulkSqlBuilder
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ParameterBinder"/> class.
    /// </summary>
    public ParameterBinder() : base()
    {
        // Every parameter value this builder binds goes through SetDevartMySqlType.
        ParameterValueSetter = new Action<DbParameter, object>(ProviderParameterSetters.SetDevartMySqlType);
    }
}
