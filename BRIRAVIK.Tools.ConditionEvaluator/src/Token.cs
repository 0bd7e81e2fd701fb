namespace BRIRAVIK.Tools.ConditionEvaluator
{
    /// <summary>
    /// A piece of the scanned source. Each kind of token reads its own text from the source,
    /// starting at the current character.
    /// </summary>
    public abstract class Token
    {
        public string Text { get; protected set; }

        protected Token(Source source)
        {
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
