/*
 * Database providers, numbered explicitly from None = 0 to EFCoreInMemory = 19 without gaps.
 */
namespace Z.BulkOperations
{
    public enum ProviderType
    {
        /// <summary>
        /// None is 0, so it is the value a default ProviderType holds.
        /// </summary>
        None = 0,

        SqlServer = 1,

        SqlServerCompact = 2,

        MySql = 3,

        GlimpseSqlServer = 4,

        Oracle = 5,

        OracleManaged = 6,

        OracleDevArt = 7,

        SQLite = 8,

        HibernatingRhinosAppenderSqlServer = 9,

        HibernatingRhinosAppenderOracle = 10,

        HibernatingRhinosAppenderOracleManaged = 11,

        HibernatingRhinosAppenderOracleDevArt = 12,

        PostgreSql = 13,

        Firebird = 14,

        MySqlDevArt = 15,

        PostgreSqlDevArt = 16,

        SQLiteMicrosoft = 17,
        
        Effort = 18,
        
        /// <summary>
        /// New providers take numbers after 19 so existing values keep their meaning.
        /// </summary>
        EFCoreInMemory = 19
    }
}
