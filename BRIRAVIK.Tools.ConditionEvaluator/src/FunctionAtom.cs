/*
 * Maps built-in function names to an argument count and a delegate, and turns a matching word into
 * a precedence-1 operator. The atom's action asks the interpreter to apply the delegate to
 * ParameterCount values. A null count marks a function that takes any number of arguments; for
 * these the count comes from the commas between the name and the next ")".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    public class FunctionAtom : OperatorAtom
    {
        public int ParameterCount { get; set; }

        /// <summary>
        /// Each entry holds the fixed argument count, or null for any number, plus the delegate;
        /// Min and Max drop null arguments, compare through CompareValues and return null when
        /// every argument is null.
        /// </summary>
        private static readonly Dictionary<string, Tuple<int?, Evaluate>> AlratraFunctions = new Dictionary<string, Tuple<int?, Evaluate>>()
        {
            { "IsNullOrEmpty", Tuple.Create((int?)1, new Evaluate(values => (values[0] == null) || (values[0] is string && string.IsNullOrEmpty(values[0] as string)))) },
            { "Abs", Tuple.Create((int?)1, new Evaluate(values => Math.Abs(Convert.ToDouble(values[0])))) },
            { "Pow", Tuple.Create((int?)2, new Evaluate(values => Math.Pow(Convert.ToDouble(values[0]), Convert.ToDouble(values[1])))) },
            { "StartsWith", Tuple.Create((int?)2, new Evaluate(values => (values[0] as string)?.StartsWith(values[1] as string) )) },
            { "EndsWith", Tuple.Create((int?)2, new Evaluate(values => (values[0] as string)?.EndsWith(values[1] as string) )) },
            { "Compare", Tuple.Create((int?)2, new Evaluate(values => CompareValues(values[0], values[1]))) },
            { "Contains", Tuple.Create((int?)2, new Evaluate(values => {
            // With a first argument that has no comma this is a substring test, otherwise an exact
            // match against the trimmed items: Contains("abc", "b") is true, Contains("a, b", "b")
            // is true, and Contains("a, bc", "b") is false.
            var allowedValues = (values[0] as string)?.Split(',').Select(x => x.Trim()).ToList();
            if (allowedValues?.Count() == 1)
            {
                // not a comma delimited string
                return allowedValues[0]?.Contains(Convert.ToString(values[1])) ?? false;
            }
            // A null first argument gives false.
            return allowedValues?.Contains(Convert.ToString(values[1])) ?? false;
        })) },
            { "Format", Tuple.Create((int?)null, new Evaluate(values => {
            var s = values[0] as string;
            // The first argument is the composite format string, and every later argument fills
            // its placeholders in order.
            return string.Format(s, values.Skip(1).ToArray());
        })) },
            { "Min", Tuple.Create((int?)null, new Evaluate(values => values.Where(v => v != null).Aggregate((object)null, (m, v) => m == null || CompareValues(v, m) < 0 ? v : m))) },
            { "Max", Tuple.Create((int?)null, new Evaluate(values => values.Where(v => v != null).Aggregate((object)null, (m, v) => m == null || CompareValues(v, m) > 0 ? v : m))) },
            
    };

        public delegate object Evaluate(params object[] values);

        public FunctionAtom(TokenCollection tokens, ConditionInterpreter interpreter)
        {
            var textVal = tokens.Current().Text;

            Value = textVal;

            if (AlratraFunctions.ContainsKey(textVal))
            {
                Precedence = 1;
                var function = AlratraFunctions[textVal];
                // For Max(1, 2, 3) the tokens from Max are Max ( 1 , 2 , 3 ), FindIndex(")") gives
                // 7, and the first seven tokens hold two commas, so the count is 3.
                ParameterCount = function.Item1 ?? (tokens.CountRemaining(x => x.Text == ",", tokens.FindIndex(")")) + 1);
                // The lambda reads ParameterCount when it runs, not when it is created.
                Action = () => interpreter.EvaluateFunction(ParameterCount, function.Item2);
            }
            else
            {
                throw new InvalidOperationException("Unknown operator");
            }
        }

        public static bool IsFunction(string text)
        {
            if (AlratraFunctions.ContainsKey(text)) return true;
            return false;
        }

        /// <summary>
        /// Two numbers of different types compare as doubles, so int 2 against double 1.5 gives 1;
        /// otherwise the default object comparer decides, with null ordered before any value.
        /// </summary>
        private static int CompareValues(object a, object b)
        {
            if (a != null && b != null && a.GetType() != b.GetType() && ConditionInterpreter.IsNumber(a) && ConditionInterpreter.IsNumber(b))
                return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
            return Comparer<object>.Default.Compare(a, b);
        }
    }
}
