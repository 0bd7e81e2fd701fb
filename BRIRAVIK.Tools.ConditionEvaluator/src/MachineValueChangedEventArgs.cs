/*
 * Event data carrying the part number of a changed value.
 */
using System;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    public class MachineValueChangedEventArgs : EventArgs
    {
        public string PartNumber { get; set; }
    }
}
