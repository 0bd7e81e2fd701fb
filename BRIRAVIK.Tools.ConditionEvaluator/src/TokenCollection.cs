/*
 * Forward cursor over a token list that the parser and the atom constructors share. Current, Peek
 * and Next return null once past the end, and Reset rewinds to the first token for atoms that walk
 * their own copied paths again. Length is fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    public class TokenCollection
    {
        private List<Token> tokens;

        private int index = 0;
        private int length;

        public TokenCollection(List<Token> tokens)
        {
            this.tokens = tokens;
            this.length = tokens.Count;
        }

        public Token Current()
        {
            if (index < length)
                return tokens[index];
            return null;
        }

        public Token Peek()
        {
            if (index + 1 < length)
                return tokens[index + 1];
            return null;
        }

        public Token Next()
        {
            ++index;
            return (index < length) ? tokens[index] : null;
        }

        public int FindIndex(string value)
        {
            // The result is relative to the current token, and -1 when no token has that text.
            return tokens.Skip(index).ToList().FindIndex(t => t.Text == value);
        }

        public IReadOnlyList<Token> ToList()
        {
            return tokens.ToList();
        }

        /// <summary>
        /// Counts matching tokens among the first lastIndex tokens from the current one;
        /// FunctionAtom passes FindIndex(")"), so counting stops just before the next ")".
        /// </summary>
        public int CountRemaining(Func<Token, bool> predicate, int lastIndex)
        {
            return tokens.Skip(index).Take(lastIndex).Count(predicate);
        }

        public void Reset()
        {
            index = 0;
        }
    }
}
