/*
 * Kind of change recorded in an audit entry, stored as a short.
 */
namespace BRIRAVIK.Data
{
    public enum AuditTransactionType : short
    {
        Created = 0,
        Modified = 1,
        Deleted = 2,
        Purged = 3
    }
}
