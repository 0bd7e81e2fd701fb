namespace BRIRAVIK.Data
{
    /// <summary>
    /// 10–12 are requests, 30 is success, and 40–42 are failures, each paired with the request it
    /// belongs to.
    /// </summary>
    public enum RegistrationStatus : short
    {
        None = 0,
        Register = 10,
        Modify = 11,
        Nullify = 12,
        Success = 30,
        Failure = 40,
        ModificationFailure = 41,
        NullifyFailure = 42,
    }
}
