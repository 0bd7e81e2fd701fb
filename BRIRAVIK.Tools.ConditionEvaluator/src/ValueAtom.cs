namespace BRIRAVIK.Tools.ConditionEvaluator
{
    /// <summary>
    /// A constant value; subclasses override GetValue so that reads through Value are computed when
    /// read.
    /// </summary>
    public class ValueAtom : Atom
    {
        private object _value;
        /// <summary>
        /// Dynamic, so the interpreter's operators bind to the operands' run-time types.
        /// </summary>
        public dynamic Value
        {
            get
            {
                return GetValue();
            }

            set
            {
                _value = value;
            }
        }

        public virtual object GetValue()
        {
            return _value;
        }
    }
}
