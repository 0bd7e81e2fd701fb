using System;
using System.Linq;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    /// <summary>
    /// A character cursor over the input; reading past the end gives '\0' instead of throwing.
    /// </summary>
    public class Source
    {
        private string str;
        private char[] src;
        private int i;
        private int length;

        /// <summary>
        /// Represents a character source for the lexer and interpreter.
        /// </summary>
        /// <param name="source">The string of characters to evaluate.</param>
        public Source(string source)
        {
            str = source;
            // Throws if the source string is null.
            src = str.ToCharArray();
            length = src.Count();
            i = 0; // Starting position is 0.
        }

        public char CurrentChar()
        {
            return GetChar(i);
        }

        public char NextChar()
        {
            ++i;
            return GetChar(i);
        }
        
        public char PeekChar()
        {
            return GetChar(i + 1);
        }

        internal int CurrentIndex => i;
        internal string source => str;

        private char GetChar(int i)
        {
            if (i >= length)
                return '\0';
            else
                return src[i];
        }

        public bool AtEof()
        {
            return i >= length;
        }
    }
}
