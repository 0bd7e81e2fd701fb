using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    /// <summary>
    /// Character classes used by the scanner; only ASCII letters and digits count.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Characters that form operator tokens on their own; anything not listed here and not
        /// alphanumeric, a quote or whitespace produces an ErrorToken.
        /// </summary>
        private static readonly List<char> SpecialChars = new List<char>(new char[] { '\\', '=', '!', '&', '|', ':', '(', ')', '[', ']', '.', ',', '>', '<', '$', '+', '-', '*', '/', '%' });
        /// <summary>
        /// Returns true if the given character is alphanumeric or an underscore.
        /// </summary>
        /// <param name="c">The character to evaluate.</param>
        /// <returns>True if the character is alphanumeric or and underscore.</returns>
        public static bool IsAlphaNum(char c)
        {
            // Used for the letters after the first in a word, so names may contain digits and
            // underscores but cannot start with a digit.
            return ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_');
        }

        /// <summary>
        /// Returns true if the given character is alphabetic or an underscore.
        /// </summary>
        /// <param name="c">The character to evaluate.</param>
        /// <returns>True if the character is alphabetic or an underscore.</returns>
        public static bool IsAlpha(char c)
        {
            return ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_');
        }

        /// <summary>
        /// Returns true if the given character is numeric.
        /// </summary>
        /// <param name="c">The character to evaluate.</param>
        /// <returns>True if the character is numeric.</returns>
        public static bool IsNum(char c)
        {
            return (c >= '0' && c <= '9');
        }

        /// <summary>
        /// Returns true if the given character is a special character.
        /// </summary>
        /// <param name="c">The character to evaluate.</param>
        /// <returns>True if the character is special.</returns>
        public static bool IsSpecial(char c)
        {
            return SpecialChars.Contains(c);
        }
    }
}
