/*
 * Token whose Text holds an error message rather than source text.
 */
namespace BRIRAVIK.Tools.ConditionEvaluator
{
    public class ErrorToken : Token
    {
        public ErrorToken(Source source, string error) : base(source)
        {
            Text = error;
        }
    }
}
