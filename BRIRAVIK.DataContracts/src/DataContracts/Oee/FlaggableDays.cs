/*
 * One bit per weekday, so days combine with OR; Monday | Wednesday is 10.
 */
using System;

namespace BRIRAVIK.DataContracts.Oee
{
    [Flags]
    public enum FlaggableDays
    {
        None = 0,
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64
    }
}
