using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    /// <summary>
    /// Turns the source text into a flat token list; each token extractor leaves its last character
    /// as current, and the loop then steps past it.
    /// </summary>
    public class Scanner
    {
        public Source Source { get; set; }

        public Scanner(Source source)
        {
            this.Source = source;
        }
        public List<Token> Scan()
        {
            List<Token> tokens = new List<Token>();

            while (!this.Source.AtEof())
            {
                // Skip whitespace.
                this.SkipWhiteSpace();
                if (!this.Source.AtEof())
                    tokens.Add(ExtractToken(this.Source));

                // Advances past the last character of the token just extracted, as each extractor
                // stops on its final character.
                this.Source.NextChar();
            }
            return tokens;
        }

        private void SkipWhiteSpace()
        {
            while (!this.Source.AtEof() && CurrentCharIsWhitespace())
            {
                this.Source.NextChar();
            }
        }

        private bool CurrentCharIsWhitespace()
        {
            // Newline, carriage return, tab and space are skipped, so a condition typed over
            // several lines in the editor scans.
            if (this.Source.CurrentChar() != '\n' && this.Source.CurrentChar() != '\r' && this.Source.CurrentChar() != '\t' && this.Source.CurrentChar() != ' ')
                return false;
            return true;
        }


        /// <summary>
        /// Extracts a single token from the given source starting at the current character.
        /// </summary>
        /// <param name="source">The source to evaluate.</param>
        /// <returns>A token that was extracted from the given source.</returns>
        public static Token ExtractToken(Source source)
        {
            if (source.CurrentChar() == '"') // Begin string literal.
            {
                return new LiteralToken(source);
            }
            else if (Helper.IsSpecial(source.CurrentChar()))
            {
                // A '-' followed straight by a digit becomes a negative number, so "a-1" scans as
                // a followed by -1, with no minus operator between them.
                if (source.CurrentChar() == '-' && Helper.IsNum(source.PeekChar()))
                    return new NumberToken(source);
                else
                    return new SpecialToken(source);
            }
            else if (Helper.IsAlpha(source.CurrentChar())) // Index = [A-Za-z_]
            {
                return new WordToken(source);
            }
            else if (Helper.IsNum(source.CurrentChar()))
            {
                return new NumberToken(source);
            }
            return new ErrorToken(source, $"Unknown token '{source.CurrentChar()}' at position {source.CurrentIndex}.");
        }
    }
}
