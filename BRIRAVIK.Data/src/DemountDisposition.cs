/*
 * Disposition code stored as a short: scrap below zero, good at zero, rework above.
 */
namespace BRIRAVIK.Data
{
    using System;

    [Flags]
    public enum DemountDisposition : short
    {
        SCRAP = -1,
        GOOD = 0,
        REWORK = 1
    }
}
