/*
 * Reads a double-quoted string with no escape sequences, where the first later quote ends it. It
 * starts on the opening quote and finishes on the closing quote, which the scanner's following
 * advance steps past. "" gives an empty Text.
 */
namespace BRIRAVIK.Tools.ConditionEvaluator
{
    /// <summary>
    /// A string literal.
    /// </summary>
    public class LiteralToken : Token
    {
        public LiteralToken(Source source) : base(source)
        {
            this.Extract(source);
        }

        private void Extract(Source source)
        {
            source.NextChar();
            if (source.CurrentChar() == '"')
            {
                Text = string.Empty;
                return;
            }
            string text = source.CurrentChar().ToString();
            while (!source.AtEof() && source.PeekChar() != '"')
            {
                text += source.NextChar().ToString();
            }
            if (!source.AtEof())
                source.NextChar();
            Text = text;
        }
    }
}
