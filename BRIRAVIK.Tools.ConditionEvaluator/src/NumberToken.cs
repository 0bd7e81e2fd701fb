/*
 * Reads a run of digits and dots that starts at the current character, which may be a leading '-',
 * so "-12.5" is one token. More than one dot is accepted here and left for parsing.
 */
namespace BRIRAVIK.Tools.ConditionEvaluator
{
    public class NumberToken : Token
    {
        public NumberToken(Source source) : base(source)
        {
            this.Extract(source);
        }

        private void Extract(Source source)
        {
            string text = source.CurrentChar().ToString();
            while (!source.AtEof() && (Helper.IsNum(source.PeekChar()) || source.PeekChar() == '.'))
            {
                text += source.NextChar().ToString();
            }
            Text = text;
        }
    }
}
