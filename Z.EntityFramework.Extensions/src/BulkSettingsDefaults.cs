///<exclude/>
internal class ConnectionSettingsDefault : CommandExecutor
{
    /// <summary>
    /// Installs an OracleBulkSettings as Settings, so each instance gets its own settings object.
    /// </summary>
    public ConnectionSettingsDefault()
    {
        Settings = new OracleBulkSettings();
    }
}

///<exclude/>
internal class RetryPolicyDefault : OracleProvider
{
    /// <summary>
    /// Empty constructor; all behaviour comes from the base class.
    /// </summary>
    public RetryPolicyDefault()
    {
    }
}

///<exclude/>
internal class BulkSettingsDefault : TableSchemaLoader
{
    /// <summary>
    /// Fills the inherited BulkWriter and BulkReader with new objects, so each BulkSettingsDefault
    /// owns a separate writer and reader. The writer in turn builds its own OracleBulkSettings.
    /// </summary>
    public BulkSettingsDefault()
    {
        BulkWriter = new ConnectionSettingsDefault();
        BulkReader = new RetryPolicyDefault();
    }
}

///<exclude/>
internal class RetryPolicyStandard : RetryPolicyBase
{
    public RetryPolicyStandard()
    {
    }
}

///<exclude/>
internal class BulkSettingsStandard : BulkSettingsBase
{
    public BulkSettingsStandard()
    {
        // SqlDataSetLoader runs reads and non-query commands with optional logging and no retry.
        Executor = new SqlDataSetLoader();
        Policy = new RetryPolicyStandard();
    }
}

///<exclude/>
internal class ConnectionSettingsAlt : BulkCommandBase
{
    public ConnectionSettingsAlt()
    {
        Settings = new BulkSqlBuilder2();
    }
}

///<exclude/>
internal class RetryPolicyAlt : BulkOperationRunner
{
    public RetryPolicyAlt()
    {
    }
}

///<exclude/>
internal class BulkSettingsAlt : OracleSchemaReader
{
    public BulkSettingsAlt()
    {
        // The writer is built first, and ConnectionSettingsAlt creates its BulkSqlBuilder2 during
        // that call.
        BulkWriter = new ConnectionSettingsAlt();
        BulkReader = new RetryPolicyAlt();
    }
}

///<exclude/>
internal class ConnectionSettingsSecondary : OracleCommandExecutor
{
    public ConnectionSettingsSecondary()
    {
        Settings = new OracleDefaultSettings();
    }
}

///<exclude/>
internal class RetryPolicySecondary : DefaultProviderHelper
{
    public RetryPolicySecondary()
    {
    }
}

///<exclude/>
internal class BulkSettingsSecondary : TableSchemaLoaderAlt
{
    public BulkSettingsSecondary()
    {
        // ConnectionSettingsSecondary installs an OracleDefaultSettings while it is being
        // constructed.
        BulkWriter = new ConnectionSettingsSecondary();
        BulkReader = new RetryPolicySecondary();
    }
}
