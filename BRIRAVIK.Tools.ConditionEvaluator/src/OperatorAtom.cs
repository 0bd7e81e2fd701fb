/*
 * Builds an operator atom from the current symbol token. Value keeps the symbol, Action points at
 * the interpreter method that applies it, and Precedence ranks it for the interpreter. * / and %
 * share rank 3, + and - rank 4, comparisons 6, equality 7, && 11, || 12, and the comma and "\n"
 * sequence 14. The constructor reads the current token but does not advance the collection.
 */
using System;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    public class OperatorAtom : Atom
    {
        public int Precedence { get; set; }
        public Action Action { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Lets FunctionAtom and ConverterAtom fill the fields themselves, since the symbol lookup
        /// below would throw for their names.
        /// </summary>
        protected OperatorAtom() { }

        public OperatorAtom(TokenCollection tokens, ConditionInterpreter interpreter)
        {
            var textVal = tokens.Current().Text;
            Value = textVal;

            // Parentheses carry no action, only their symbol and precedence 1, the rank functions
            // and converters also use.
            if (textVal == "(" || textVal == ")")
            {
                Precedence = 1;
                // Action is null.
            }
            else if (textVal == "!")
            {
                Action = interpreter.Not;
                Precedence = 2;
            }
            else if (textVal == "*")
            {
                Action = interpreter.Multiply;
                Precedence = 3;
            }
            else if (textVal == "/")
            {
                Action = interpreter.Divide;
                Precedence = 3;
            }
            else if (textVal == "%")
            {
                Action = interpreter.Modulo;
                Precedence = 3;
            }
            else if (textVal == "+")
            {
                Action = interpreter.Add;
                Precedence = 4;
            }
            else if (textVal == "-")
            {
                Action = interpreter.Subtract;
                Precedence = 4;
            }
            else if (textVal == "<")
            {
                Action = interpreter.LessThan;
                Precedence = 6;
            }
            else if (textVal == ">")
            {
                Action = interpreter.GreaterThan;
                Precedence = 6;
            }
            else if (textVal == "<=")
            {
                Action = interpreter.LessThanEqual;
                Precedence = 6;
            }
            else if (textVal == ">=")
            {
                Action = interpreter.GreaterThanEqual;
                Precedence = 6;
            }
            else if (textVal == "==")
            {
                Action = interpreter.Equal;
                Precedence = 7;
            }
            else if (textVal == "!=")
            {
                Action = interpreter.NotEqual;
                Precedence = 7;
            }
            else if (textVal == "&&")
            {
                Action = interpreter.And;
                Precedence = 11;
            }
            else if (textVal == "||")
            {
                Action = interpreter.Or;
                Precedence = 12;
            }
            else if (textVal == "\\n")
            {
                Precedence = 14;
                Action = interpreter.NewLine;
            }
            else if (textVal == ",")
            {
                Precedence = 14;
                Action = interpreter.Nothing;
            }
            else
            {
                // Any other symbol, such as a lone '=' or '&' or a stray '.', ends parsing here.
                throw new InvalidOperationException("Unknown operator '" + textVal + "'");
            }
        }
    }
}
