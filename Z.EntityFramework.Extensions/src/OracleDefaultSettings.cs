/// <summary>
/// Parameter defaults for the managed Oracle driver, where parameters are written with the ":"
/// marker.
/// </summary>
internal class OracleDefaultSettings : BulkSqlBuilder2
{
    public OracleDefaultSettings()
    {
        BindParameterAction = ProviderParameterSetters.SetOracleManagedDbType;
        ParameterNamePrefix = ":";
        ParameterDbType = 112;
    }
}
