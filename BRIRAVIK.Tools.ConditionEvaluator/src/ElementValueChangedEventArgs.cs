/*
 * Event data naming, by ID, the element whose value changed.
 */
using System;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    public class ElementValueChangedEventArgs : EventArgs
    {
        public string ElementID { get; set; }
    }
}
