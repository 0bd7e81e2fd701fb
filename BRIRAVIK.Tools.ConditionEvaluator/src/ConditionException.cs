using System;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    /// <summary>
    /// A condition that failed to evaluate; the message names its expression.
    /// </summary>
    [Serializable]
    public class ConditionException : Exception
    {
        public ConditionException(string expression, Exception innerException)
            : base("Condition '" + expression + "' failed: " + innerException?.Message, innerException)
        {
        }
    }
}
