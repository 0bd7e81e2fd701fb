namespace BRIRAVIK.Data
{
    /// <summary>
    /// 1–2 are unregistered, 10–12 are requests and 13–19 requests waiting to be sent, 20–22 are
    /// requests in progress, 30–35 are successes, and 40–47 are failures; 40–42 are each paired
    /// with the request they belong to.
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
        NotRegistered = 1,
        UnRegistered = 2,
        RegisterPending = 13,
        ModifyPending = 14,
        NullifyPending = 15,
        ReRegisterPending = 16,
        RegisterModifyPending = 17,
        WaitingRequest = 18,
        WaitingResend = 19,
        Registering = 20,
        Updating = 21,
        Nullifying = 22,
        Registered = 31,
        Nullified = 32,
        PartialSuccess = 35,
        Rejected = 43,
        Error = 44,
        AllErrors = 45,
        UnexpectedError = 46,
        Stale = 47,
    }
}
