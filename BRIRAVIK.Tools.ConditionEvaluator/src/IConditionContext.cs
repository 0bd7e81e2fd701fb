/*
 * Contract a host implements so that elements can be read by ID, names mapped to IDs, and indexed
 * sub-components reached.
 */
using System;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    public interface IConditionContext
    {
        object GetElementValue(string elementId);
        string GetElementID(string propertyName);
        IConditionContext GetSubComponent(string componentType, int position);
        event EventHandler<ElementValueChangedEventArgs> ElementValueChanged;
    }
}
