/*
 * Sets provider-specific type properties on DbParameter instances without compile-time references
 * to the ADO.NET providers. On its first call, each setter takes the provider assembly from
 * AssemblyLocator and resolves the parameter and enum types by name. It then builds an expression
 * tree that casts the DbParameter to the provider's parameter class and assigns the property,
 * compiles it, and stores the delegate in its own static field. Later calls only invoke the cached
 * delegate. The provider assembly must already be loaded before the first call, because
 * AssemblyLocator searches only loaded assemblies.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using Z.BulkOperations.Internal;

internal class ProviderParameterSetters
{
    #region FirebirdSql

    /// <summary>
    /// Null until the first SetFirebirdDbType call builds it. If building throws, the field stays
    /// null and the next call tries again.
    /// </summary>
    private static Action<DbParameter, object> _setFbDbTypeForParameter;

    public static void SetFirebirdDbType(DbParameter parameter, object enumValue)
    {
        if (_setFbDbTypeForParameter == null)
        {
            // A null result here means FirebirdSql.Data.FirebirdClient is not loaded, and the
            // following GetType call then throws NullReferenceException.
            var source = AssemblyLocator.FirebirdAssembly();
            // ReSharper disable once PossibleNullReferenceException
            var dbTypeEnumType = source.GetType("FirebirdSql.Data.FirebirdClient.FbDbType");
            var parameterType = source.GetType("FirebirdSql.Data.FirebirdClient.FbParameter");

            // ReSharper disable once PossibleNullReferenceException
            var property = parameter.GetType().GetPropertyCore("FbDbType");
            var paramParameter = Expression.Parameter(typeof(DbParameter));
            // Convert on a reference type compiles to a cast, so passing any other DbParameter
            // subtype to the cached delegate later throws InvalidCastException.
            var typedParameter = Expression.Convert(paramParameter, parameterType);
            var paramValue = Expression.Parameter(typeof(object));
            // Converting object to the enum type unboxes, so enumValue must be a boxed FbDbType
            // value; a boxed string, for example, throws InvalidCastException.
            var value = Expression.Convert(paramValue, dbTypeEnumType);

            // Compiles to (p, v) => ((FbParameter)p).FbDbType = (FbDbType)v, so each later call is
            // a direct property set instead of a reflection call.
            _setFbDbTypeForParameter = Expression.Lambda<Action<DbParameter, object>>(
                Expression.Assign(Expression.Property(typedParameter, property), value),
                paramParameter, paramValue).Compile();
        }
        _setFbDbTypeForParameter(parameter, enumValue);
    }

    #endregion

    #region MySql

    /// <summary>
    /// Same lazy pattern as Firebird, built against MySqlParameter and MySqlDbType from MySql.Data.
    /// </summary>
    private static Action<DbParameter, object> _setMySqlDbTypeValueForParameter;

    public static void SetMySqlDbType(DbParameter parameter, object enumValue)
    {
        if (_setMySqlDbTypeValueForParameter == null)
        {
            // Requires MySql.Data to be loaded already. A Devart MySQL parameter would not pass
            // this cast, which is why Devart has its own delegate below.
            var source = AssemblyLocator.MySqlAssembly();
            // ReSharper disable once PossibleNullReferenceException
            var dbTypeEnumType = source.GetType("MySql.Data.MySqlClient.MySqlDbType");
            var parameterType = source.GetType("MySql.Data.MySqlClient.MySqlParameter");

            // ReSharper disable once PossibleNullReferenceException
            var property = parameter.GetType().GetPropertyCore("MySqlDbType");
            var paramParameter = Expression.Parameter(typeof(DbParameter));
            var typedParameter = Expression.Convert(paramParameter, parameterType);
            var paramValue = Expression.Parameter(typeof(object));
            var value = Expression.Convert(paramValue, dbTypeEnumType);

            _setMySqlDbTypeValueForParameter = Expression.Lambda<Action<DbParameter, object>>(
                Expression.Assign(Expression.Property(typedParameter, property), value),
                paramParameter, paramValue).Compile();
        }
        // Example: the first call, with a MySqlParameter and a boxed MySqlDbType value, builds and
        // caches the delegate. A second call with another MySqlParameter skips the block above and
        // runs only this invocation.
        _setMySqlDbTypeValueForParameter(parameter, enumValue);
    }

    #endregion

    #region Devart MySql

    /// <summary>
    /// Kept apart from _setMySqlDbTypeValueForParameter because Devart's MySqlParameter and
    /// MySqlType live in Devart.Data.MySql. A delegate compiled for one provider's parameter class
    /// would throw InvalidCastException for the other's.
    /// </summary>
    private static Action<DbParameter, object> _setMySqlTypeForParameter;

    public static void SetDevartMySqlType(DbParameter parameter, object enumValue)
    {
        if (_setMySqlTypeForParameter == null)
        {
            var source = AssemblyLocator.DevartMySqlAssembly();
            // ReSharper disable once PossibleNullReferenceException
            var dbTypeEnumType = source.GetType("Devart.Data.MySql.MySqlType");
            var parameterType = source.GetType("Devart.Data.MySql.MySqlParameter");

            // ReSharper disable once PossibleNullReferenceException
            var property = parameter.GetType().GetPropertyCore("MySqlType");
            var paramParameter = Expression.Parameter(typeof(DbParameter));
            var typedParameter = Expression.Convert(paramParameter, parameterType);
            var paramValue = Expression.Parameter(typeof(object));
            var value = Expression.Convert(paramValue, dbTypeEnumType);

            _setMySqlTypeForParameter = Expression.Lambda<Action<DbParameter, object>>(
                Expression.Assign(Expression.Property(typedParameter, property), value),
                paramParameter, paramValue).Compile();
        }
        _setMySqlTypeForParameter(parameter, enumValue);
    }

    #endregion

    #region Npgsql

    private static Action<DbParameter, object> _setNpgsqlDbTypeValueForParameter;

    public static void SetNpgsqlDbType(DbParameter parameter, object enumValue)
    {
        if (_setNpgsqlDbTypeValueForParameter == null)
        {
            var source = AssemblyLocator.NpgsqlAssembly();
            // ReSharper disable once PossibleNullReferenceException
            var dbTypeEnumType = source.GetType("NpgsqlTypes.NpgsqlDbType");
            var parameterType = source.GetType("Npgsql.NpgsqlParameter");

            // ReSharper disable once PossibleNullReferenceException
            var property = parameter.GetType().GetPropertyCore("NpgsqlDbType");
            var paramParameter = Expression.Parameter(typeof(DbParameter));
            var typedParameter = Expression.Convert(paramParameter, parameterType);
            var paramValue = Expression.Parameter(typeof(object));
            var value = Expression.Convert(paramValue, dbTypeEnumType);

            _setNpgsqlDbTypeValueForParameter = Expression.Lambda<Action<DbParameter, object>>(
                Expression.Assign(Expression.Property(typedParameter, property), value),
                paramParameter, paramValue).Compile();
        }
        _setNpgsqlDbTypeValueForParameter(parameter, enumValue);
    }

    /// <summary>
    /// A separate delegate for the string-valued DataTypeName property; it shares only the assembly
    /// lookup with the NpgsqlDbType setter.
    /// </summary>
    private static Action<DbParameter, string> _setTypeNameForParameter;

    public static void SetDataTypeName(DbParameter parameter, string text)
    {
        if (_setTypeNameForParameter == null)
        {
            var source = AssemblyLocator.NpgsqlAssembly();
            // ReSharper disable once PossibleNullReferenceException
            var parameterType = source.GetType("Npgsql.NpgsqlParameter");

            // ReSharper disable once PossibleNullReferenceException
            var property = parameter.GetType().GetPropertyCore("DataTypeName");
            var paramParameter = Expression.Parameter(typeof(DbParameter));
            var typedParameter = Expression.Convert(paramParameter, parameterType);
            // The delegate parameter is already typed string, so unlike the enum setters no
            // Convert is applied to the value, and null is assigned as is.
            var paramValue = Expression.Parameter(typeof(string));

            _setTypeNameForParameter = Expression.Lambda<Action<DbParameter, string>>(
                Expression.Assign(Expression.Property(typedParameter, property), paramValue),
                paramParameter, paramValue).Compile();
        }
        _setTypeNameForParameter(parameter, text);
    }

    #endregion

    #region Devart PostgreSql

    /// <summary>
    /// Devart's PostgreSQL counterpart, which sets PgSqlType on a PgSqlParameter from
    /// Devart.Data.PostgreSql.
    /// </summary>
    private static Action<DbParameter, object> _setPgSqlTypeForParameter;

    public static void SetDevartPgSqlType(DbParameter parameter, object enumValue)
    {
        if (_setPgSqlTypeForParameter == null)
        {
            var source = AssemblyLocator.DevartPostgreSqlAssembly();
            // ReSharper disable once PossibleNullReferenceException
            var dbTypeEnumType = source.GetType("Devart.Data.PostgreSql.PgSqlType");
            var parameterType = source.GetType("Devart.Data.PostgreSql.PgSqlParameter");

            // ReSharper disable once PossibleNullReferenceException
            var property = parameter.GetType().GetPropertyCore("PgSqlType");
            var paramParameter = Expression.Parameter(typeof(DbParameter));
            var typedParameter = Expression.Convert(paramParameter, parameterType);
            var paramValue = Expression.Parameter(typeof(object));
            var value = Expression.Convert(paramValue, dbTypeEnumType);

            _setPgSqlTypeForParameter = Expression.Lambda<Action<DbParameter, object>>(
                Expression.Assign(Expression.Property(typedParameter, property), value),
                paramParameter, paramValue).Compile();
        }
        _setPgSqlTypeForParameter(parameter, enumValue);
    }

    #endregion

    #region Oracle

    /// <summary>
    /// The three Oracle setters share the property name OracleDbType, but each keeps its own
    /// delegate. Their parameter and enum types come from different assemblies, and a compiled cast
    /// is bound to one of them.
    /// </summary>
    private static Action<DbParameter, object> _setOracleDbTypeForParameter;

    public static void SetOracleDataAccessDbType(DbParameter parameter, object enumValue)
    {
        if (_setOracleDbTypeForParameter == null)
        {
            // This lookup uses FirstOrDefault, so when several Oracle.DataAccess assemblies are
            // loaded, the first one enumerated supplies the types, and enumValue must box that
            // assembly's OracleDbType.
            var source = AssemblyLocator.OracleDataAccessAssembly();
            // ReSharper disable once PossibleNullReferenceException
            var dbTypeEnumType = source.GetType("Oracle.DataAccess.Client.OracleDbType");
            var parameterType = source.GetType("Oracle.DataAccess.Client.OracleParameter");

            // ReSharper disable once PossibleNullReferenceException
            var property = parameter.GetType().GetPropertyCore("OracleDbType");
            var paramParameter = Expression.Parameter(typeof(DbParameter));
            var typedParameter = Expression.Convert(paramParameter, parameterType);
            var paramValue = Expression.Parameter(typeof(object));
            var value = Expression.Convert(paramValue, dbTypeEnumType);

            _setOracleDbTypeForParameter = Expression.Lambda<Action<DbParameter, object>>(
                Expression.Assign(Expression.Property(typedParameter, property), value),
                paramParameter, paramValue).Compile();
        }
        _setOracleDbTypeForParameter(parameter, enumValue);
    }

    #endregion

    #region Oracle.ManagedDataAccess

    private static Action<DbParameter, object> _setOracleManagedDataAccessDbTypeForParameter;

    public static void SetOracleManagedDbType(DbParameter parameter, object enumValue)
    {
        if (_setOracleManagedDataAccessDbTypeForParameter == null)
        {
            // Oracle.ManagedDataAccess is also looked up with FirstOrDefault. Its OracleParameter
            // is a different type from the Oracle.DataAccess one despite the same name.
            var source = AssemblyLocator.OracleManagedDataAccessAssembly();
            // ReSharper disable once PossibleNullReferenceException
            var dbTypeEnumType = source.GetType("Oracle.ManagedDataAccess.Client.OracleDbType");
            var parameterType = source.GetType("Oracle.ManagedDataAccess.Client.OracleParameter");

            // ReSharper disable once PossibleNullReferenceException
            var property = parameter.GetType().GetPropertyCore("OracleDbType");
            var paramParameter = Expression.Parameter(typeof(DbParameter));
            var typedParameter = Expression.Convert(paramParameter, parameterType);
            var paramValue = Expression.Parameter(typeof(object));
            var value = Expression.Convert(paramValue, dbTypeEnumType);

            _setOracleManagedDataAccessDbTypeForParameter = Expression.Lambda<Action<DbParameter, object>>(
                Expression.Assign(Expression.Property(typedParameter, property), value),
                paramParameter, paramValue).Compile();
        }
        _setOracleManagedDataAccessDbTypeForParameter(parameter, enumValue);
    }

    #endregion

    #region Devart Oracle

    private static Action<DbParameter, object> _setDevartOracleDbTypeForParameter;

    public static void SetDevartOracleDbType(DbParameter parameter, object enumValue)
    {
        if (_setDevartOracleDbTypeForParameter == null)
        {
            // Devart.Data.Oracle is looked up with SingleOrDefault, so two loaded copies make this
            // throw InvalidOperationException before anything is cached.
            var source = AssemblyLocator.DevartOracleAssembly();
            // ReSharper disable once PossibleNullReferenceException
            var dbTypeEnumType = source.GetType("Devart.Data.Oracle.OracleDbType");
            var parameterType = source.GetType("Devart.Data.Oracle.OracleParameter");

            // ReSharper disable once PossibleNullReferenceException
            var property = parameter.GetType().GetPropertyCore("OracleDbType");
            var paramParameter = Expression.Parameter(typeof(DbParameter));
            var typedParameter = Expression.Convert(paramParameter, parameterType);
            var paramValue = Expression.Parameter(typeof(object));
            var value = Expression.Convert(paramValue, dbTypeEnumType);

            _setDevartOracleDbTypeForParameter = Expression.Lambda<Action<DbParameter, object>>(
                Expression.Assign(Expression.Property(typedParameter, property), value),
                paramParameter, paramValue).Compile();
        }
        _setDevartOracleDbTypeForParameter(parameter, enumValue);
    }

    #endregion
}
