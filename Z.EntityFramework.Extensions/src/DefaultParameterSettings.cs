/// <summary>
/// Parameter defaults for the DevArt Oracle driver, where parameters are written with no marker
/// prefix.
/// </summary>
internal class DefaultParameterSettings : ParameterSettingsBase
{
    public DefaultParameterSettings()
    {
        BindParameterAction = ProviderParameterSetters.SetDevartOracleDbType;
        ParameterMarker = "";
        DbTypeEnumCode = 19;
    }
}
