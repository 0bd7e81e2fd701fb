/*
 * Turns a condition string into a Condition by scanning it into tokens and handing each token, in
 * order, to an atom collected by one ConditionInterpreter. Source and Scanner turn characters into
 * tokens, and a TokenCollection then walks them. Atom constructors receive that same collection
 * and may advance it over the tokens they consume, so the loop's closing Next skips only the token
 * each atom stopped on. The context reaches only element and property atoms, which look values up
 * when they are evaluated. An error token ends parsing with an exception that carries its message.
 */
using System;
using System.Linq;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    public static class ConditionParser
    {
        /// <summary>
        /// Parse a conditional expression and return a condition to evaluate at run time.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="condition">The condition expression.</param>
        /// <returns>A condition that can be evaluated at run time to determine it's result.</returns>
        public static Condition Parse(IConditionContext context, string condition)
        {
            var source = new Source(condition);
            var scanner = new Scanner(source);

            var tokenList = scanner.Scan();
            var tokens = new TokenCollection(tokenList);
            var interpreter = new ConditionInterpreter();
            
            while (tokens.Current() != null)
            {
                var t = tokens.Current();

                // "$" starts an element reference, and every other special token is an operator;
                // OperatorAtom throws for a symbol it does not know.
                if (t.GetType() == typeof(SpecialToken))
                {
                    if (t.Text == "$")
                        interpreter.AddAtom(new ElementAtom(tokens, context));
                    else
                        interpreter.AddAtom(new OperatorAtom(tokens, interpreter));
                }
                else if (t.GetType() == typeof(WordToken))
                {
                    // "true" and "false" match in any letter case, but "null" matches only in
                    // lower case; a word that is none of these, no function name and no System
                    // type name becomes a property path on the context.
                    if (t.Text.ToLower() == "true")
                        interpreter.AddAtom(new ValueAtom { Value = true });
                    else if (t.Text.ToLower() == "false")
                        interpreter.AddAtom(new ValueAtom { Value = false });
                    else if (t.Text == "null")
                        interpreter.AddAtom(new ValueAtom { Value = null });
                    else if (FunctionAtom.IsFunction(t.Text))
                        interpreter.AddAtom(new FunctionAtom(tokens, interpreter));
                    else if (ConverterAtom.IsConverter(t.Text))
                        interpreter.AddAtom(new ConverterAtom(tokens, interpreter));
                    else
                        interpreter.AddAtom(new PropertyAtom(tokens, context));
                }
                else if (t is LiteralToken)
                {
                    interpreter.AddAtom(new ValueAtom { Value = t.Text });
                }
                else if (t is NumberToken)
                {
                    var value = new ValueAtom();
                    // A number containing the current culture's decimal separator is parsed with
                    // that culture, one containing "." with the invariant culture, and anything
                    // else as an int, which throws for digits beyond int's range; for example, "2"
                    // gives int 2 and "2.5" gives double 2.5.
                    if(t.Text.Contains(System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator)) // User::Decimal
                    {
                        value.Value = double.Parse(t.Text, System.Globalization.NumberFormatInfo.CurrentInfo);
                    }
                    else if (t.Text.Contains(System.Globalization.NumberFormatInfo.InvariantInfo.NumberDecimalSeparator)) // Invariant::Decimal
                    {
                        value.Value = double.Parse(t.Text, System.Globalization.NumberFormatInfo.InvariantInfo);
                    }
                    else
                    {
                        value.Value = int.Parse(t.Text);
                    }
                    interpreter.AddAtom(value);
                }
                else if (t is ErrorToken)
                {
                    var err = t as ErrorToken;
                    throw new InvalidOperationException(err.Text);
                }


                // The atom constructors leave the collection on the last token they used, so this
                // step moves to the first token after it.
                t = tokens.Next();
            }

            // The interpreter, now holding every atom in source order, is paired with the original
            // text.
            return new Condition(interpreter, condition);
        }
    } // class
} // namespace
