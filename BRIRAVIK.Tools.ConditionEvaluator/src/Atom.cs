namespace BRIRAVIK.Tools.ConditionEvaluator
{
    /// <summary>
    /// An item of the interpreter's queue: a value or an operator.
    /// </summary>
    public abstract class Atom
    {
    }
}
