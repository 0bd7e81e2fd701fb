namespace BRIRAVIK.Tools.ConditionEvaluator
{
    /// <summary>
    /// A word token.
    /// Properties, operators, etc. are represented as words.
    /// </summary>
    public class WordToken : Token
    {
        public WordToken(Source source) : base(source)
        {
            Extract(source);
        }

        /// <summary>
        /// Starts at a letter or underscore and takes letters, digits and underscores that follow;
        /// a '.' ends the word, so each part of a dotted path is its own token.
        /// </summary>
        private void Extract(Source source)
        {
            string text = source.CurrentChar().ToString();
            while (!source.AtEof() && Helper.IsAlphaNum(source.PeekChar()))
            {
                text += source.NextChar().ToString();
            }
            Text = text;
        }
    }
}
