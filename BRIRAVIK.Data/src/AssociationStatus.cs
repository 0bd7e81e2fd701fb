/*
 * Status codes for an association, stored as explicit short values.
 */
namespace BRIRAVIK.Data
{
    public enum AssociationStatus : short
    {
        None = 0,
        Ready = 10,
        Success = 30,
        Warning = 35,
        Failure = 40,
        NullifyFailure = 45,
        Delete = 60,
        /// <summary>
        /// Declared after Delete but numerically second lowest, so declaration order is not value
        /// order.
        /// </summary>
        NotSubmitted = 1,
        Pending = 13,
        NullifyPending = 15,
        Processing = 20,
        Rejected = 43,
        ValidationError = 44
    }
}
