/*
 * Event data naming a sub-component by its type and its position, stored as a short.
 */
using System;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    public class SubInspectionChangedEventArgs : EventArgs
    {
        public string ComponentType { get; set; }
        public short ComponentPosition { get; set; }
    }
}
