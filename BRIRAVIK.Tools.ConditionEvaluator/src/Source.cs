/*
 * Forward character cursor over the condition text used by the scanner and the tokens.
 * CurrentChar, NextChar and PeekChar read around one position that starts at 0 and only increases,
 * and any read past the end returns '\0' instead of throwing.
 */
using System;
using System.Linq;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    public class Source
    {
        private string str;
        private char[] src;
        private int position;
        private int length;

        /// <summary>
        /// Represents a character source for the lexer and interpreter.
        /// </summary>
        /// <param name="source">The string of characters to evaluate.</param>
        public Source(string source)
        {
            str = source;
            src = str.ToCharArray();
            length = src.Count();
            position = 0; // Starting position is 0.
        }

        public char CurrentChar()
        {
            return GetChar(position);
        }

        public char NextChar()
        {
            ++position;
            return GetChar(position);
        }
        
        public char PeekChar()
        {
            return GetChar(position + 1);
        }

        internal int CurrentIndex => position;
        internal string source => str;

        private char GetChar(int i)
        {
            if (i >= length)
                return '\0';
            else
                return src[i];
        }

        /// <summary>
        /// An empty string is at its end from the start, so the scanner returns no tokens for it.
        /// </summary>
        public bool AtEof()
        {
            return position >= length;
        }
    }
}
