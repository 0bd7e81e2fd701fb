using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    /// <summary>
    /// An operator token; the two-character sequences are tried before single characters.
    /// </summary>
    public class SpecialToken : Token
    {
        private static readonly List<string> SpecialSequences = new List<string>(new string[] { "!=", "==", ">=", "<=", "&&", "||", "\\n" });
        
        public SpecialToken(Source source) : base(source)
        {
            this.Extract(source);
        }

        /// <summary>
        /// Extracts the next special sequence from the given source.
        /// </summary>
        /// <param name="source">The source to evaluate.</param>
        private void Extract(Source source)
        {
            string text = source.CurrentChar().ToString();

            // Only characters that can begin a two-character sequence check the next character, so
            // "=" followed by a character other than "=" stays a single "=".
            if (SpecialSequences.Any(x => x.StartsWith(text)))
            {
                string seq = text + source.PeekChar().ToString();
                if (SpecialSequences.Any(x => x == seq))
                {
                    text = seq;
                    source.NextChar(); // Drop the underlying source char as well.
                }
            }
            Text = text;
        }
    }
}
