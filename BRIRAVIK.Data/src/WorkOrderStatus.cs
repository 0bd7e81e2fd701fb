/*
 * Work order stage stored as a short; Pending is an alias equal to New.
 */
namespace BRIRAVIK.Data
{
    public enum WorkOrderStatus : short
    {
        New = 0,
        Active = 1,
        Complete = 2,
        Closed = 3,
        Pending = New,
    }
}
