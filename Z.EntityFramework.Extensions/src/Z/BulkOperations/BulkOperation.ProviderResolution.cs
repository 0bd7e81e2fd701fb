using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Text;
using Z.BulkOperations.Internal;
using IsolationLevel = System.Data.IsolationLevel;

namespace Z.BulkOperations
{
    /// <summary>Represents a class that allows to execute bulk operation like BulkDelete, BulkInsert, BulkMerge and BulkUpdate with any supported ADO.NET provider.</summary>
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Resolves the provider from the connection or the connection factory.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void ResolveProviderFromConnection()
        {
            // This stays false unless some branch recognises the connection type, and the
            // exception at the end depends on it. With neither a connection nor a factory set,
            // nothing is tried and the method throws.
            var isResolved = false;

            // A live connection takes precedence, and the factory is only consulted when
            // connection is null.
            if (connection != null)
            {
                // Resolve by connection.
                if (connection is SqlConnection)
                {
                    // SQL Server is matched by its real type, while the other providers are
                    // matched by type-name strings, so their assemblies are never referenced at
                    // compile time.
                    Provider = ProviderType.SqlServer;
                    isResolved = true;
                }

                // CustomProvider is only consulted when the connection is not a SqlConnection, and
                // when set it wins over every type-name match below.
                if (!isResolved && CustomProvider != null)
                {
                    Provider = CustomProvider.provider;
                    isResolved = true;
                }

                if (!isResolved)
                {
                    // The comparisons below are exact on FullName, so a class derived from one of
                    // these connection types falls through and causes the "could not be resolved"
                    // exception.
                    var connectionTypeName = connection.GetType().FullName;

                    if (connectionTypeName == "System.Data.SqlServerCe.SqlCeConnection")
                    {
                        // Each matched branch stores the assembly of the connection's type in the
                        // matching ProviderAssemblies slot, so later code can load that provider's
                        // types by reflection from the same assembly.
                        ProviderAssemblies.CachedSqlServerCeAssembly = connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SqlServerCompact;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "MySql.Data.MySqlClient.MySqlConnection")
                    {
                        ProviderAssemblies.CachedMySqlAssembly = connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySql;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Devart.Data.MySql.MySqlConnection")
                    {
                        ProviderAssemblies.CachedDevartMySqlAssembly = connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySqlDevArt;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "System.Data.SQLite.SQLiteConnection")
                    {
                        ProviderAssemblies.CachedSQLiteAssembly = connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLite;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Microsoft.Data.Sqlite.SqliteConnection")
                    {
                        ProviderAssemblies.CachedMicrosoftSQLiteAssembly = connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLiteMicrosoft;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Npgsql.NpgsqlConnection")
                    {
                        ProviderAssemblies.CachedNpgsqlAssembly = connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.PostgreSql;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Devart.Data.PostgreSql.PgSqlConnection")
                    {
                        ProviderAssemblies.CachedDevartPostgreSqlAssembly = connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.PostgreSqlDevArt;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "FirebirdSql.Data.FirebirdClient.FbConnection")
                    {
                        ProviderAssemblies.CachedFirebirdAssembly = connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Firebird;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Oracle.DataAccess.Client.OracleConnection")
                    {
                        ProviderAssemblies.CachedOracleDataAccessAssembly = connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Oracle;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Oracle.ManagedDataAccess.Client.OracleConnection")
                    {
                        ProviderAssemblies.CachedOracleManagedDataAccessAssembly = connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleManaged;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Devart.Data.Oracle.OracleConnection")
                    {
                        ProviderAssemblies.CachedDevartOracleAssembly = connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleDevArt;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Glimpse.Ado.AlternateType.GlimpseDbConnection")
                    {
                        // The wrapper's assembly is cached before the inner connection is checked.
                        // Unless the wrapped connection is a SqlConnection, isResolved stays false
                        // and the method throws.
                        ProviderAssemblies.CachedGlimpseAdoAssembly = connection.GetType().GetAssemblyCore();

                        // ConnectionInspector unwraps the inner connection, and only a SQL Server
                        // connection inside this wrapper is accepted.
                        if (ConnectionInspector.GetGlimpseInnerConnection(connection) is SqlConnection)
                        {
                            Provider = ProviderType.GlimpseSqlServer;
                            isResolved = true;
                        }
                    }
                    else if (connectionTypeName.StartsWith_InvariantCulture_Core("HibernatingRhinos.Profiler.Appender"))
                    {
                        ProviderAssemblies.CachedProfilerAppenderAssembly = connection.GetType().GetAssemblyCore();
                        // The provider is chosen from the wrapped connection's type: a
                        // SqlConnection by type, and the Oracle-family connections by exact
                        // FullName.
                        var profiledConnection = ConnectionInspector.GetProfilerInnerConnection(connection);

                        if (profiledConnection is SqlConnection)
                        {
                            Provider = ProviderType.HibernatingRhinosAppenderSqlServer;
                            isResolved = true;
                        }
                        else
                        {
                            // An inner connection whose name matches none of the three names below
                            // leaves isResolved false, and the method throws.
                            var profiledTypeName = profiledConnection.GetType().FullName;

                            if (profiledTypeName == "Oracle.DataAccess.Client.OracleConnection")
                            {
                                // This stores the same assembly already cached just above. Only
                                // the Provider value differs between the three inner-type
                                // branches.
                                ProviderAssemblies.CachedProfilerAppenderAssembly = connection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracle;
                                isResolved = true;
                            }
                            else if (profiledTypeName == "Oracle.ManagedDataAccess.Client.OracleConnection")
                            {
                                ProviderAssemblies.CachedProfilerAppenderAssembly = connection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleManaged;
                                isResolved = true;
                            }
                            else if (profiledTypeName == "Devart.Data.Oracle.OracleConnection")
                            {
                                ProviderAssemblies.CachedProfilerAppenderAssembly = connection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleDevArt;
                                isResolved = true;
                            }
                        }
                    }
                    else if (connectionTypeName == "Effort.Provider.EffortConnection")
                    {
                        ProviderAssemblies.CachedEffortAssembly = connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Effort;
                        isResolved = true;
                    }
                }
            }
            else if (_connectionFactory != null)
            {
                // Resolve by connection factory.
                var factoryConnection = _connectionFactory();
                // The factory is called once, and the connection it returns is used here only to
                // inspect its type. CustomProvider is not consulted on this path.
                if (factoryConnection is SqlConnection)
                {
                    Provider = ProviderType.SqlServer;
                    isResolved = true;
                }
                else
                {
                    // This name table repeats the connection branch entry for entry. A provider
                    // added to one branch has to be added to the other as well, or it will resolve
                    // from a connection but not from a factory.
                    var connectionTypeName = factoryConnection.GetType().FullName;

                    if (connectionTypeName == "System.Data.SqlServerCe.SqlCeConnection")
                    {
                        ProviderAssemblies.CachedSqlServerCeAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SqlServerCompact;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "MySql.Data.MySqlClient.MySqlConnection")
                    {
                        ProviderAssemblies.CachedMySqlAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySql;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Devart.Data.MySql.MySqlConnection")
                    {
                        ProviderAssemblies.CachedDevartMySqlAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySqlDevArt;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "System.Data.SQLite.SQLiteConnection")
                    {
                        ProviderAssemblies.CachedSQLiteAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLite;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Microsoft.Data.Sqlite.SqliteConnection")
                    {
                        ProviderAssemblies.CachedMicrosoftSQLiteAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLiteMicrosoft;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Npgsql.NpgsqlConnection")
                    {
                        ProviderAssemblies.CachedNpgsqlAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.PostgreSql;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Devart.Data.PostgreSql.PgSqlConnection")
                    {
                        ProviderAssemblies.CachedDevartPostgreSqlAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.PostgreSqlDevArt;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "FirebirdSql.Data.FirebirdClient.FbConnection")
                    {
                        ProviderAssemblies.CachedFirebirdAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Firebird;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Oracle.DataAccess.Client.OracleConnection")
                    {
                        ProviderAssemblies.CachedOracleDataAccessAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Oracle;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Oracle.ManagedDataAccess.Client.OracleConnection")
                    {
                        ProviderAssemblies.CachedOracleManagedDataAccessAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleManaged;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Devart.Data.Oracle.OracleConnection")
                    {
                        ProviderAssemblies.CachedDevartOracleAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleDevArt;
                        isResolved = true;
                    }
                    else if (connectionTypeName == "Glimpse.Ado.AlternateType.GlimpseDbConnection")
                    {
                        ProviderAssemblies.CachedGlimpseAdoAssembly = factoryConnection.GetType().GetAssemblyCore();

                        if (ConnectionInspector.GetGlimpseInnerConnection(factoryConnection) is SqlConnection)
                        {
                            Provider = ProviderType.GlimpseSqlServer;
                            isResolved = true;
                        }
                    }
                    else if (connectionTypeName.StartsWith_InvariantCulture_Core("HibernatingRhinos.Profiler.Appender"))
                    {
                        ProviderAssemblies.CachedProfilerAppenderAssembly = factoryConnection.GetType().GetAssemblyCore();
                        var profiledConnection = ConnectionInspector.GetProfilerInnerConnection(factoryConnection);

                        if (profiledConnection is SqlConnection)
                        {
                            Provider = ProviderType.HibernatingRhinosAppenderSqlServer;
                            isResolved = true;
                        }
                        else
                        {
                            var profiledTypeName = profiledConnection.GetType().FullName;

                            if (profiledTypeName == "Oracle.DataAccess.Client.OracleConnection")
                            {
                                ProviderAssemblies.CachedProfilerAppenderAssembly = factoryConnection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracle;
                                isResolved = true;
                            }
                            else if (profiledTypeName == "Oracle.ManagedDataAccess.Client.OracleConnection")
                            {
                                ProviderAssemblies.CachedProfilerAppenderAssembly = factoryConnection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleManaged;
                                isResolved = true;
                            }
                            else if (profiledTypeName == "Devart.Data.Oracle.OracleConnection")
                            {
                                ProviderAssemblies.CachedProfilerAppenderAssembly = factoryConnection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleDevArt;
                                isResolved = true;
                            }
                        }
                    }
                    else if (connectionTypeName == "Effort.Provider.EffortConnection")
                    {
                        ProviderAssemblies.CachedEffortAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Effort;
                        isResolved = true;
                    }
                }
            }

            // This is reached when nothing matched, including the case where neither a connection
            // nor a factory was set.
            if (!isResolved)
            {
                throw new Exception(
                    "The Provider could not be resolved. You must explicitly set the Provider.");
            }
        }

        /// <summary>
        /// Verifies a provider that uses a connection string.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void ResolveProviderFromConnectionString()
        {
            // A non-empty _connectionString takes precedence over Config.ConnectionString as the
            // connection string to probe.
            var connectionString = !string.IsNullOrEmpty(_connectionString) ? _connectionString : Config.ConnectionString;

            // A non-empty _connectionString takes precedence over Config.ConnectionString. Any
            // failure in the block, from a key SqlConnectionStringBuilder rejects to an
            // unreachable server or failed login, ends in the same generic exception, and the
            // underlying error is not attached.
            try
            {
                // ConnectTimeout is forced to 1 second so the probe fails quickly when the target
                // is not a reachable SQL Server. The builder also normalises the string before it
                // is used to open the connection.
                var builder = new SqlConnectionStringBuilder(connectionString) { ConnectTimeout = 1 };
                using (var connection = new SqlConnection(builder.ConnectionString))
                {
                    // Opening the connection is the whole test. The connection is disposed right
                    // away, and nothing from it is kept.
                    connection.Open();
                }

                // If the connection opens, we are using a SQL Server provider.
                Provider = ProviderType.SqlServer;
            }
            catch
            {
                // Otherwise, we cannot determine the _Provider.
                throw new Exception(
                    "The Provider could not be resolved. You must explicitly set the Provider.");
            }
        }

        /// <summary>
        /// Resolves the provider from the provider name of the configured connection string.
        /// </summary>
        private void ResolveProviderFromConfiguration()
        {
            // Resolve by connection name.
            var connectionProviderName =
                ConfigurationManager.ConnectionStrings[_connectionName].ProviderName.Trim().ToLower_InvariantCulture_Core();

            // ConfigurationManager.ConnectionStrings[_connectionName] must exist, which
            // ValidateConnectionName checks, or the lookup above dereferences null. The provider
            // name is trimmed and lowercased, so " System.Data.SqlClient " matches. This first
            // test is exact, and all later ones are prefix matches. An unmatched name leaves
            // Provider unchanged and throws nothing, unlike the other resolvers.
            if (connectionProviderName == "system.data.sqlclient")
            {
                Provider = ProviderType.SqlServer;
            }
            else if (connectionProviderName.StartsWith_InvariantCulture_Core("system.data.sqlserverce"))
            {
                // Prefix matching accepts versioned or suffixed invariant names, for example
                // "system.data.sqlserverce.4.0".
                Provider = ProviderType.SqlServerCompact;
            }
            else if (connectionProviderName.StartsWith_InvariantCulture_Core("mysql.data.mysqlclient"))
            {
                Provider = ProviderType.MySql;
            }
            else if (connectionProviderName.StartsWith_InvariantCulture_Core("devart.data.mysql"))
            {
                Provider = ProviderType.MySqlDevArt;
            }
            else if (connectionProviderName.StartsWith_InvariantCulture_Core("system.data.sqlite"))
            {
                Provider = ProviderType.SQLite;
            }
            else if (connectionProviderName.StartsWith_InvariantCulture_Core("microsoft.data.sqlite"))
            {
                Provider = ProviderType.SQLiteMicrosoft;
            }
            else if (connectionProviderName.StartsWith_InvariantCulture_Core("npgsql") ||
                     connectionProviderName.StartsWith_InvariantCulture_Core("postgresql"))
            {
                // Two different prefixes lead to the same provider here. "devart.data.postgresql"
                // does not start with "postgresql", so it reaches its own branch below.
                Provider = ProviderType.PostgreSql;
            }
            else if (connectionProviderName.StartsWith_InvariantCulture_Core("devart.data.postgresql"))
            {
                Provider = ProviderType.PostgreSqlDevArt;
            }
            else if (connectionProviderName.StartsWith_InvariantCulture_Core("firebirdsql.data.firebirdclient"))
            {
                Provider = ProviderType.Firebird;
            }
            else if (connectionProviderName.StartsWith_InvariantCulture_Core("oracle.dataaccess.client"))
            {
                Provider = ProviderType.Oracle;
            }
            else if (connectionProviderName.StartsWith_InvariantCulture_Core("oracle.manageddataaccess.client"))
            {
                Provider = ProviderType.OracleManaged;
            }
            else if (connectionProviderName.StartsWith_InvariantCulture_Core("devart.data.oracle"))
            {
                Provider = ProviderType.OracleDevArt;
            }
        }

        /// <summary>
        /// Verifies the connection creation.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void ValidateConnectionCreation()
        {
            // Verify if we have valid connection string, connection name, or factory to create a connection dynamically.
            if (String.IsNullOrEmpty(_connectionString) && String.IsNullOrEmpty(_connectionName) && _connectionFactory == null)
            {
                // A live connection is deliberately not counted here. The check passes only when a
                // connection can be built from a string, a configured name or a factory.
                throw new Exception(
                    "The Connection must be created dynamically. You must set a valid _connectionString, ConnectionName or ConnectionFactory");
            }
        }

        /// <summary>
        /// Verifies the connection exclusivity.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void ValidateExclusiveConnection()
        {
            // Verify if the connection, connection name, or factory are not combined together.
            if ((connection != null && (!String.IsNullOrEmpty(_connectionString) || !String.IsNullOrEmpty(_connectionName) || _connectionFactory != null)) ||
                (!String.IsNullOrEmpty(_connectionString) && (connection != null || !String.IsNullOrEmpty(_connectionName) || _connectionFactory != null)) ||
                (!String.IsNullOrEmpty(_connectionName) && (connection != null || !String.IsNullOrEmpty(_connectionString) || _connectionFactory != null)) ||
                (_connectionFactory != null && (connection != null || !String.IsNullOrEmpty(_connectionString) || !String.IsNullOrEmpty(_connectionName))))
            {
                // The four clauses together mean that two or more of connection, connection
                // string, connection name and factory are set. For example, a connection plus a
                // factory trips the first clause. Empty strings count as unset.
                throw new Exception(
                    "The Connection must be exclusive. You can only set one connection at a time.");
            }
        }

        /// <summary>
        /// Verifies the connection name.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void ValidateConnectionName()
        {
            // Verify if the connection name exists
            if (ConfigurationManager.ConnectionStrings[_connectionName] == null)
            {
                // The configuration indexer returns null for an unknown name, and this turns that
                // null into an explicit error before ResolveProviderFromConfiguration dereferences
                // it.
                throw new Exception(
                    "The ConnectionName doesn't exists. You must specify a valid ConnectionName.");
            }
        }

        /// <summary>
        /// Verifies the connection.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void ValidateConnectionNotNull()
        {
            // Verify if we have valid connection, connection string, connection name, or factory.
            if (connection == null && String.IsNullOrEmpty(_connectionString) && String.IsNullOrEmpty(_connectionName) &&
                _connectionFactory == null)
            {
                // This passes if any one of the four connection sources is present. It says
                // nothing about exclusivity, which ValidateExclusiveConnection checks.
                throw new Exception(
                    "The Connection cannot be null. You must specify a valid Connection, _connectionString, ConnectionName or ConnectionFactory.");
            }
        }

        /// <summary>
        /// Verifies the connection state open.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void ValidateConnectionOpen()
        {
            // Verify the connectivity of the connection.
            if (connection.State != ConnectionState.Open)
            {
                // This reads connection.State directly, so it only applies when a live connection
                // was supplied. ValidateConnectionNotNull can pass with connection still null. Any
                // state other than Open, including Connecting or Executing, is rejected.
                throw new Exception(
                    "The Connection State is invalid. The Connection State must be open.");
            }
        }

        /// <summary>
        /// Resolve attribute.
        /// </summary>
        ///
        /// <param name="memberInfo"> Information describing the member.</param>
        /// <param name="attributeValue">
        ///     When this method returns, contains the attribute requested if
        ///     it's present.
        /// </param>
        ///
        /// <returns>true if has a valid attribute, false otherwise.</returns>
        private bool TryGetNameAttribute(MemberInfo memberInfo, out string attributeValue)
        {
            // The out value is null on every false return, so callers can rely on it only when the
            // method returns true.
            attributeValue = null;

            // Get the TableAttribute that is set on the object to set a custom table name.
            var tableAttributes =
                memberInfo.GetCustomAttributes(false).
                           Where(item => item.GetType().Name == "TableAttribute").ToArray();

            // Attributes are matched by simple type name, so a TableAttribute from any namespace
            // counts. Inherited attributes are excluded because of GetCustomAttributes(false).
            // Exactly one match is required, and zero or two give false.
            if (tableAttributes.Length == 1)
            {
                var tableAttribute = tableAttributes[0];
                // Name is read by reflection because the attribute's type is not known at compile
                // time. A missing property, a null value or an empty string all give false.
                var nameProperty = tableAttribute.GetType().GetProperty("Name");
                if (nameProperty != null)
                {
                    var value = nameProperty.GetValue(tableAttribute, null);
                    if ((value != null))
                    {
                        if (!String.IsNullOrEmpty(value.ToString()))
                        {
                            attributeValue = value.ToString();
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// Determines if the member has the NotMapped attribute or not.
        /// </summary>
        ///
        /// <param name="memberInfo">Information describing the member.</param>
        ///
        /// <returns>true if member has the NotMapped attribute, false otherwise.</returns>
        private bool HasMappingAttribute(MemberInfo memberInfo)
        {
            // Get the NotMappedAttribute that is set on the member.
            var fieldsAttributes =
                memberInfo.GetCustomAttributes(false)
                          .Where(item => item.GetType().Name == "NotMappedAttribute")
                          .ToArray();

            // This returns true when the member carries exactly one attribute whose type name is
            // NotMappedAttribute, even though the method name reads the other way around. Two such
            // attributes give false.
            return fieldsAttributes.Length == 1;
        }

        /// <summary>
        /// Attach the DataColumn to allow modification in the reader.
        /// </summary>
        private void UnlockReadOnlyColumns()
        {
            // Nothing is unlocked when there are no custom mappings. In that case
            // Config.DataColumnReadOnly stays as it was, and RestoreReadOnlyColumns then works on
            // whatever list it already held.
            if (Config.CustomPropertyMappings.Count > 0)
            {
                if (Source is DataTable)
                {
                    // Extract ReadOnly columns.
                    Config.DataColumnReadOnly = new List<DataColumn>();
                    var dataTable = (DataTable)Source;
                    foreach (var sqlBulkCopyColumnMapping in Config.CustomPropertyMappings)
                    {
                        // A mapping with a null SourceName and an ordinal of -1 names no source
                        // column, so it is skipped. When both are set, SourceName wins over
                        // SourceOrdinal.
                        if (sqlBulkCopyColumnMapping.SourceName != null || sqlBulkCopyColumnMapping.SourceOrdinal != -1)
                        {
                            var dataColumn = sqlBulkCopyColumnMapping.SourceName != null
                                                 ? dataTable.Columns[sqlBulkCopyColumnMapping.SourceName]
                                                 : dataTable.Columns[sqlBulkCopyColumnMapping.SourceOrdinal];

                            // Only columns that really were read-only are recorded, so
                            // RestoreReadOnlyColumns never locks a column that started out
                            // writable.
                            if (dataColumn.ReadOnly)
                            {
                                dataColumn.ReadOnly = false;
                                Config.DataColumnReadOnly.Add(dataColumn);
                            }
                        }
                    }
                }
                else if (Source is IEnumerable<DataRow>)
                {
                    // Extract ReadOnly columns.
                    Config.DataColumnReadOnly = new List<DataColumn>();
                    // Every row is assumed to belong to the first row's table. An empty sequence
                    // makes First throw InvalidOperationException. Unlike the DataTable branch,
                    // mappings are not filtered for a -1 ordinal here.
                    var dataTable = ((IEnumerable<DataRow>)Source).First().Table;
                    foreach (var sqlBulkCopyColumnMapping in Config.CustomPropertyMappings)
                    {
                        var dataColumn = sqlBulkCopyColumnMapping.SourceName != null
                                             ? dataTable.Columns[sqlBulkCopyColumnMapping.SourceName]
                                             : dataTable.Columns[sqlBulkCopyColumnMapping.SourceOrdinal];

                        if (dataColumn.ReadOnly)
                        {
                            dataColumn.ReadOnly = false;
                            Config.DataColumnReadOnly.Add(dataColumn);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Detach the DataColumn to re-attach it's initial state.
        /// </summary>
        private void RestoreReadOnlyColumns()
        {
            // Put back ReadOnly state
            if (Config.DataColumnReadOnly != null)
            {
                // The list is null when UnlockReadOnlyColumns never built one, and the loop is
                // then skipped. Running this twice is harmless, because the same columns are
                // simply set to ReadOnly again.
                foreach (var dataColumn in Config.DataColumnReadOnly)
                {
                    dataColumn.ReadOnly = true;
                }
            }
        }

        /// <summary>
        /// Converts the source of data to AccessorIterator.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void ConvertDataSourceToIterator()
        {
            // Errors are captured and rethrown outside the try, so every failure from
            // ListDataSource reaches the caller wrapped in one message.
            Exception exceptionInner = null;
            try
            {
                // A null Source becomes an empty ListDataSource, so later steps always find a
                // non-null Config.DataSource. Rejecting a null Source is left to
                // ValidateDataSourceNotNull.
                if (Source == null)
                {
                    Config.DataSource = new ListDataSource(new List<object>());
                }
                else
                {
                    Config.DataSource = ListDataSource.Create(Source);
                }
            }
            catch (Exception ex)
            {
                exceptionInner = ex;
            }

            if (exceptionInner != null)
            {
                // Any failure from ListDataSource.Create is rethrown with a fixed message;
                // the original error is kept as the inner exception.
                throw new Exception(
                            "An error occured while converting the DataSource to AccessorIterator. See the inner exception for details.", exceptionInner);
            }
        }

        /// <summary>
        /// Verifies the data source null.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void ValidateDataSourceNotNull()
        {
            // Verify the DataSource
            if (Source == null)
            {
                // ConvertDataSourceToIterator accepts a null Source and turns it into an empty
                // list. This check is where a null Source is refused.
                throw new Exception(
                    "The DataSource property cannot be null. You must specify a valid DataSource.");
            }
        }

        /// <summary>
        /// Builds the diagnostic of the accessor iterator and throws it.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown with the diagnostic as message.</exception>
        private void BuildIteratorDiagnostics()
        {
            // The method always ends in an exception, whose message is the diagnostic built here.
            // It reads Config.DataSource, so ConvertDataSourceToIterator must have run first.
            var builder = new StringBuilder();
            builder.AppendLine("Original DataSource Type: " + DataSource.GetType().FullName);
            builder.AppendLine("IsStreaming: " + Config.DataSource.IsStreaming);
            builder.AppendLine("IteratorType: " + Config.DataSource.GetType().FullName);

            // Only a ListDataSource is walked. Any other iterator type gets just the three header
            // lines.
            var iteratorEnumerator = Config.DataSource as ListDataSource;
            if (iteratorEnumerator != null)
            {
                // MoveNext advances the shared iterator, so the data source is consumed by this
                // scan. That matters little, because the method throws afterwards anyway.
                while (iteratorEnumerator.MoveNext())
                {
                    if (iteratorEnumerator.CurrentItem == null)
                    {
                        // A line is written for each position whose current item is null. For
                        // example, a null at index 3 of a five-item list gives "Iterator Null
                        // Value At: 3".
                        builder.AppendLine("Iterator Null Value At: " + iteratorEnumerator.Position);

                        if (iteratorEnumerator.SourceList != null)
                        {
                            // The matching SourceList entry is checked too, so the report shows
                            // whether the underlying list element is itself null at that index.
                            builder.AppendLine("ValueList IsNull? " + (iteratorEnumerator.SourceList[iteratorEnumerator.Position] == null));
                        }
                    }
                }
            }

            throw new Exception(builder.ToString());
        }

        /// <summary>
        /// Resolves TableName.
        /// </summary>
        private void NormalizeDestinationTableName()
        {
            // The destination name is replaced with whatever Executor.GetDropTableSql returns for
            // it, so Executor must be set before this is called.
            Config.DestinationTableName = Executor.GetDropTableSql(Config.DestinationTableName);
        }

        /// <summary>
        /// Determines if the destination TableName exists or not.
        /// </summary>
        ///
        /// <returns>true if the destination TableName exists, false otherwise.</returns>
        private bool HasDestinationTableName()
        {
            return !String.IsNullOrEmpty(Config.DestinationTableName);
        }

        /// <summary>
        /// Resolves the name of the destination table.
        /// </summary>
        private void ResolveDestinationTableName()
        {
            // The name starts empty, and an empty result leaves Config.DestinationTableName
            // untouched, so a name set earlier survives when nothing is found here.
            var tableName = "";

            // Try to resolve using the data source type.
            if (Source != null)
            {
                // This reads the wrapped source from Config.DataSource, so
                // ConvertDataSourceToIterator must run first whenever Source is not null.
                var iteratorSource = Config.DataSource.Source;

                // First try to use the type name of the data source as DestinationTableName except for unknown types.
                if (iteratorSource is DataTable)
                {
                    tableName = ((DataTable)iteratorSource).TableName;
                }
                else if (iteratorSource is IList<DataRow>)
                {
                    // The table comes from the first row, and an empty list makes First throw
                    // InvalidOperationException.
                    tableName = ((IList<DataRow>)iteratorSource).First().Table.TableName;
                }
                else if (Source.GetType().IsGenericTypeCore())
                {
                    // Get the generic type.
                    var genericTypeArguments = Source.GetType().GetGenericArgumentsCore();
                    var genericType = genericTypeArguments[0];

                    // These exclusions skip types that cannot stand for a table: object,
                    // ExpandoObject, compiler-generated types whose names start with "<>", and any
                    // type in a System namespace. Without the last one, for example, List<int>
                    // would give "Int32".
                    if (!(genericType == typeof(Object))
                        && !(genericType == typeof(ExpandoObject))
                        && !genericType.Name.StartsWith_InvariantCulture_Core("<>")
                        && !genericType.FullName.StartsWith_InvariantCulture_Core("System."))
                    {
                        // Get the TableAttribute that is set on the generic type.
                        var tableAttribute = genericType.GetCustomAttributesCore(false).
                            Where(item => item.GetType().Name == "TableAttribute").ToArray();

                        // This repeats the rule in TryGetNameAttribute: exactly one attribute
                        // named TableAttribute with a non-empty Name. Here, though, the lookup
                        // goes through the Core reflection helpers.
                        if (tableAttribute.Length == 1)
                        {
                            var nameProperty = tableAttribute[0].GetType().GetPropertyCore("Name");
                            if (nameProperty != null)
                            {
                                var value = nameProperty.GetValue(tableAttribute[0], null);
                                if ((value != null))
                                {
                                    var valueString = value.ToString();
                                    if (!string.IsNullOrEmpty(valueString))
                                    {
                                        tableName = valueString;
                                    }
                                }
                            }
                        }


                        if (String.IsNullOrEmpty(tableName))
                        {
                            // The fallback is the short type name without its namespace. For
                            // example, a type Shop.Order gives "Order".
                            tableName = genericType.Name;
                        }
                    }
                }
            }
            else
            {
                // Else use the settled default element type
                tableName = ElementType.Name;
            }

            // When Source is null, the else branch above takes the name from ElementType instead.
            // In every case, an empty result here leaves any earlier DestinationTableName in
            // place.
            if (!String.IsNullOrEmpty(tableName))
            {
                Config.DestinationTableName = tableName;
            }
        }

        /// <summary>
        /// Verifies the name of the destination table.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void ValidateDestinationTableName()
        {
            // Verify the DestinationTableName
            if (String.IsNullOrEmpty(Config.DestinationTableName))
            {
                // This runs after all the resolution attempts. Both a null and an empty name are
                // rejected.
                throw new Exception(
                    "The DestinationTableName cannot be null or empty. You must specify a valid DestinationTableName.");
            }
        }

        /// <summary>
        /// Converts the boolean column values of the data source.
        /// </summary>
        private void ConvertBooleanColumnValues()
        {
            // Config.AllMappings is the full list of mappings. Only those whose Column default
            // marks the column as a bit column take part below.
            var boolTypeMappings = Config.AllMappings;

            // The operation was asked to convert boolean values (UseBooleanConversion).
            if (UseBooleanConversion)
            {
                // An IBulkWritable source does its own conversion from the same mappings. Only a
                // DataTable is rewritten in place here, and other source types are left unchanged.
                if (Source is IBulkWritable)
                {
                    ((IBulkWritable)Source).SetBooleanAsNumeric(boolTypeMappings);
                }
                else if (Source is DataTable)
                {
                    var dataTable = (DataTable)Source;

                    foreach (var mapping in (boolTypeMappings))
                    {
                        // The source column is looked up by the mapping's Source, turned into a
                        // string, so the mapping must name the column and not just its position.
                        var sourceColumn = dataTable.Columns[mapping.Source.ToString()];

                        // For Microsoft SQL Server, we'll convert true/false to bit for ease of use.
                        if (mapping.Column.DefaultValue != null &&
                            (mapping.Column.DefaultValue.Equals(SqlDbType.Bit)))
                        {
                            // Only string columns are rewritten. A column that is already Boolean
                            // or numeric is left as it is.
                            if (sourceColumn.DataType == typeof(String))
                            {
                                // A GUID name keeps the temporary column from clashing with any
                                // existing column name before it is renamed.
                                var newColumn = Guid.NewGuid().ToString();
                                dataTable.Columns.Add(newColumn, typeof(Boolean));

                                foreach (DataRow dataRow in dataTable.Rows)
                                {
                                    var dataRowValue = dataRow[sourceColumn].ToString();

                                    // DBNull cells stay DBNull in the new column, so nulls survive
                                    // the conversion.
                                    if (dataRow[sourceColumn] != System.DBNull.Value)
                                    {
                                        int intValue;
                                        // Integer text is converted by value: "0" becomes false,
                                        // and "1" or "5" become true. Other text goes through
                                        // Convert.ToBoolean, which accepts true and false in any
                                        // letter case and throws FormatException for anything
                                        // else.
                                        if (int.TryParse(dataRowValue, out intValue))
                                        {
                                            dataRow[newColumn] = Convert.ToBoolean(intValue);
                                        }
                                        else
                                        {
                                            dataRow[newColumn] = Convert.ToBoolean(dataRowValue);
                                        }
                                    }
                                    else
                                    {
                                        dataRow[newColumn] = System.DBNull.Value;
                                    }
                                }

                                // The original column is removed before the rename, so its name is
                                // free for the new column. The converted column ends up last in
                                // the column order, which shifts the ordinals of the columns that
                                // followed it by one.
                                dataTable.Columns.Remove(sourceColumn);
                                dataTable.Columns[newColumn].ColumnName = sourceColumn.ColumnName;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determines if has InformationSchemaTable or not.
        /// </summary>
        ///
        /// <returns>true if has InformationSchemaTable, false otherwise.</returns>
        private bool IsInformationSchemaCached()
        {
            // The check is by key only. A schema stored earlier under the same Config.Key is
            // treated as current.
            return InformationSchemaManager.TableCache.ContainsKey(Config.Key);
        }

        /// <summary>
        /// Adds an information schema table to the dictionary.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void CacheInformationSchema()
        {

            Exception exceptionInner = null;
            try
            {
                // Config.Table must already be filled, normally by LoadInformationSchema, before
                // this call, or nothing useful is stored under Config.Key.
                InformationSchemaManager.TableCache.GetOrAdd(Config.Key, Config.Table);

            }
            catch (Exception ex)
            {
                exceptionInner = ex;
            }

            if (exceptionInner != null)
            {
                throw new Exception(
                    "An error occured while adding the InformationSchemaTable to the Memory Dictionary. See the inner exception for details.", exceptionInner);

            }
        }

        /// <summary>
        /// Gets the information schema table.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void LoadInformationSchema()
        {
            Exception exceptionInner = null;
            try
            {
                // The schema comes from Executor, so the provider and connection must already be
                // resolved. Any failure is wrapped with a fixed message, and the original error is
                // kept as the inner exception.
                Config.Table = Executor.GetTableSchema();
                
            }
            catch (Exception ex)
            {
                exceptionInner = ex;
            }

            if (exceptionInner != null)
            {
                throw new Exception(
                    "An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.", exceptionInner);

            }
        }

        /// <summary>
        /// Gets the information schema table.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void GetCachedInformationSchema()
        {
            Exception exceptionInner = null;
            try
            {
                // The indexer throws when the key is missing, so callers should check
                // IsInformationSchemaCached first. Unlike the other helpers, the failure is
                // rethrown as InvalidOperationException.
                Config.Table =
                    InformationSchemaManager.TableCache[Config.Key];

            }
            catch (Exception ex)
            {
                exceptionInner = ex;
            }

            if (exceptionInner != null)
            {
                throw new InvalidOperationException(
                    "An error occured while retrieving the InformationSchemaTable from the Memory Dictionary. See the inner exception for details.", exceptionInner);

            }
        }
    }
}
