namespace BRIRAVIK.Tools.ConditionEvaluator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The outline source for this came from Wikipedia (http://en.wikipedia.org/wiki/Shunting-yard_algorithm) and was implemented
    /// as a way to gain a better understanding of the shunting yard algorithm.
    /// </summary>
    public class ConditionInterpreter
    {
        /// <summary>
        /// The op stack.
        /// </summary>
        private Stack<OperatorAtom> _opStack;
        /// <summary>
        /// The queue we are using to determine order of operations.
        /// </summary>
        private Queue<Atom> _queue;
        /// <summary>
        /// This stack will be used for evaluation.
        /// </summary>
        private Stack<ValueAtom> _stack;

        /// <summary>
        /// Creates the ConditionInterpreter class.
        /// </summary>
        public ConditionInterpreter()
        {
            this._opStack = new Stack<OperatorAtom>();
            this._queue = new Queue<Atom>();
        }

        /// <summary>
        /// Adds a generic atom to the queue. If we have a value atom, we simply add it to the queue. If
        /// we have an operator atom, if we have a ')' operator, we check if atoms exist in the queue to pop off the stack. If we
        /// have any other operator, we check the stack to see if there is an operator with greater precedence
        /// going off of the presumption that all operators are left-to-right.
        /// </summary>
        /// <param name="atom">The generic atom to resolve.</param>
        public void AddAtom(Atom atom)
        {
            if (atom is ValueAtom)
            {
                this._queue.Enqueue(atom);
            }
            else if (atom is OperatorAtom)
            {
                var opAtom = atom as OperatorAtom;
                if (opAtom.Value == ")")
                {
                    // Pops operators back to the matching "(" so a parenthesised group is fully
                    // emitted before anything outside it. Commas only separate function arguments,
                    // so they are dropped here rather than queued.
                    while (this._opStack.Peek().Value != "(")
                    {
                        if (this._opStack.Peek().Value == ",")
                        {
                            this._opStack.Pop();
                        }
                        else this._queue.Enqueue(this._opStack.Pop());
                    }
                    this._opStack.Pop();
                    // Nothing sits under the "(" in this case, so there is nothing more to
                    // release.
                    if (this._opStack.Count == 0)
                    {
                    }
                    else if (this._opStack.Peek() is FunctionAtom)
                    {
                        this._queue.Enqueue(this._opStack.Pop());
                    }
                    else if (this._opStack.Peek() is ConverterAtom)
                    {
                        this._queue.Enqueue(this._opStack.Pop());
                    }
                }
                else
                {
                    // Functions, converters and "(" act as barriers and are only released by ")".
                    // A lower Precedence number binds tighter. Using >= pops operators of equal
                    // precedence, so a - b - c becomes (a - b) - c.
                    while (this._opStack.Count > 0 && !(this._opStack.Peek() is FunctionAtom) && !(this._opStack.Peek() is ConverterAtom) && this._opStack.Peek().Value != "(" && opAtom.Precedence >= this._opStack.Peek().Precedence)
                    {
                        this._queue.Enqueue(this._opStack.Pop());
                    }
                    this._opStack.Push(opAtom);
                }
            }
        }

        /// <summary>
        /// The interpret function, goes through the queue and resolves the atoms in an accurate order.
        /// </summary>
        /// <returns>The final outcome of the atoms.</returns>
        public object Interpret()
        {
            // Each run starts with an empty value stack, so operands left over from an earlier run
            // never leak in. The operator methods rely on this stack, so they are only meaningful
            // during Interpret.
            this._stack = new Stack<ValueAtom>();
            // Operators still waiting at the end of input are appended in stack order, so the most
            // recently pushed runs first.
            while (this._opStack.Count > 0)
            {
                this._queue.Enqueue(this._opStack.Pop());
            }
            // Evaluation runs on a copy so _queue keeps every atom. The dependency getters still
            // work after Interpret, and a second Interpret replays the same expression.
            var queueClone = new Queue<Atom>(this._queue);
            while (queueClone.Count > 0)
            {
                var atom = queueClone.Dequeue();
                if (atom is OperatorAtom)
                {
                    try
                    {
                        (atom as OperatorAtom).Action();
                    }
                    catch (Exception ex)
                    {
                        // Failures inside an operator are rethrown with a "Runtime Error: "
                        // prefix, and the original is kept as the inner exception.
                        throw new InvalidOperationException("Runtime Error: " + ex.Message, ex);
                    }
                }
                else if (atom is ValueAtom)
                {
                    this._stack.Push(atom as ValueAtom);
                }
            }
            // A well-formed expression reduces to exactly one value. Zero, or more than one, means
            // operands and operators did not pair up.
            if (this._stack.Count == 1)
            {
                var result = this._stack.Pop();
                return result.GetValue();
            }
            else
                throw new Exception("Invalid expression");
        }

        /// <summary>
        /// Takes the last value on the stack and negates it.
        /// </summary>
        public void Not()
        {
            // The operand must be a bool, and anything else fails at the cast.
            var result = (bool)this._stack.Pop().Value;
            this._stack.Push(new ValueAtom { Value = !result });
        }

        /// <summary>
        /// Checks to see if a numberic value.
        /// </summary>
        /// <param name="value">The object to interpret.</param>
        /// <returns>True if a number, otherwise false.</returns>
        public static bool IsNumber(object value)
        {
            // bool and char are not listed, so they never take the double path in comparisons.
            return value is sbyte
                    || value is byte
                    || value is short
                    || value is ushort
                    || value is int
                    || value is uint
                    || value is long
                    || value is ulong
                    || value is float
                    || value is double
                    || value is decimal;
        }

        /// <summary>
        /// Turns an enum into its name so it can be compared with a string literal. For example, a
        /// value Red of some enum equals "Red".
        /// </summary>
        private object MassageValue(object currentValue)
        {
            // We need to take the currentValue and see if it is an enum, if it is, return a string value of it instead.
            return (currentValue != null) && currentValue.GetType().IsEnum ? currentValue.ToString() : currentValue;
        }

        /// <summary>
        /// Implementation of the less-than function.
        /// </summary>
        public void LessThan()
        {
            var right = this._stack.Pop().Value;
            var left = this._stack.Pop().Value;
            // Mixed numeric types are compared as double. Any other operand pair uses the operator
            // resolved at run time for the actual types.
            if (IsNumber(left) && IsNumber(right))
                this._stack.Push(new ValueAtom { Value = Convert.ToDouble(left) < Convert.ToDouble(right) });
            else
                this._stack.Push(new ValueAtom { Value = left < right });
        }

        /// <summary>
        /// Implementation of the greater-than function.
        /// </summary>       
        public void GreaterThan()
        {
            var right = this._stack.Pop().Value;
            var left = this._stack.Pop().Value;
            if (IsNumber(left) && IsNumber(right))
                this._stack.Push(new ValueAtom { Value = Convert.ToDouble(left) > Convert.ToDouble(right) });
            else
                this._stack.Push(new ValueAtom { Value = left > right });
        }

        /// <summary>
        /// Implementation of the less-than-or-equal-to function.
        /// </summary>
        public void LessThanEqual()
        {
            var right = this._stack.Pop().Value;
            var left = this._stack.Pop().Value;
            if (IsNumber(left) && IsNumber(right))
                this._stack.Push(new ValueAtom { Value = Convert.ToDouble(left) <= Convert.ToDouble(right) });
            else
                this._stack.Push(new ValueAtom { Value = left <= right });
        }

        /// <summary>
        /// Implementation of the greater-than-or-equal-to function.
        /// </summary>
        public void GreaterThanEqual()
        {
            var right = this._stack.Pop().Value;
            var left = this._stack.Pop().Value;
            if (IsNumber(left) && IsNumber(right))
                this._stack.Push(new ValueAtom { Value = Convert.ToDouble(left) >= Convert.ToDouble(right) });
            else
                this._stack.Push(new ValueAtom { Value = left >= right });
        }

        /// <summary>
        /// Implementation of the equals function.
        /// </summary>       
        public void Equal()
        {
            var right = MassageValue(this._stack.Pop().Value);
            var left = MassageValue(this._stack.Pop().Value);
            if (left == null && right == null)
            {
                this._stack.Push(new ValueAtom { Value = true });
            }
            else if (left == null || right == null)
            {
                this._stack.Push(new ValueAtom { Value = false });
            }
            else if (IsNumber(left) && IsNumber(right))
            {
                // Both sides are widened to double so numbers of different types compare by value.
                // object.Equals(3, 3.0m) is false, but 3.0 equals 3.0.
                this._stack.Push(new ValueAtom { Value = object.Equals(Convert.ToDouble(left), Convert.ToDouble(right)) });
            }
            else
            {
                this._stack.Push(new ValueAtom { Value = object.Equals(left, right) });
            }
        }

        /// <summary>
        /// Implementation of the not-equal function.
        /// </summary>
        public void NotEqual()
        {
            var right = this.MassageValue(this._stack.Pop().Value);
            var left = this.MassageValue(this._stack.Pop().Value);

            // Mirrors Equal: both null gives false, exactly one null gives true.
            if (left == null && right == null)
            {
                this._stack.Push(new ValueAtom { Value = false });
            }
            else if (left == null || right == null)
            {
                this._stack.Push(new ValueAtom { Value = true });
            }
            else if (IsNumber(left) && IsNumber(right))
            {
                this._stack.Push(new ValueAtom { Value = !object.Equals(Convert.ToDouble(left), Convert.ToDouble(right)) });
            }
            else
            {
                this._stack.Push(new ValueAtom { Value = !object.Equals(left, right) });
            }
        }

        /// <summary>
        /// Implementation of the and function.
        /// </summary>        
        public void And()
        {
            var right = this._stack.Pop();
            var left = this._stack.Pop();
            var leftValue = left.Value;
            // Both operands are already evaluated in postfix order. A false left still decides the
            // result without applying && to the right value, whatever its type.
            if (leftValue is bool && (bool)leftValue == false)
            {
                this._stack.Push(new ValueAtom { Value = false });
            }
            else
            {
                var rightValue = right.Value;
                this._stack.Push(new ValueAtom { Value = leftValue && rightValue });
            }
        }

        /// <summary>
        /// Implementation of the or function.
        /// </summary>
        public void Or()
        {
            var right = this._stack.Pop();
            var left = this._stack.Pop();
            var leftValue = left.Value;
            // A true left decides the result without applying || to the right value.
            if (leftValue is bool && (bool)leftValue == true)
            {
                this._stack.Push(new ValueAtom { Value = true });
            }
            else
            {
                var rightValue = right.Value;
                this._stack.Push(new ValueAtom { Value = leftValue || rightValue });
            }
        }

        /// <summary>
        /// A function to provide the proper interface if we are queueing a factory function that returns no value.
        /// </summary>
        public void Nothing()
        {
        }

        /// <summary>
        /// Makes a new line atom.
        /// </summary>
        public void NewLine()
        {
            this._stack.Push(new ValueAtom { Value = Environment.NewLine });
        }

        /// <summary>
        /// Implementation of the multiply function.
        /// </summary>        
        public void Multiply()
        {
            var right = this._stack.Pop().Value;
            var left = this._stack.Pop().Value;
            this._stack.Push(new ValueAtom { Value = left * right });
        }

        /// <summary>
        /// Implementation of the divide function.
        /// </summary>        
        public void Divide()
        {
            var right = this._stack.Pop().Value;
            var left = this._stack.Pop().Value;
            this._stack.Push(new ValueAtom { Value = left / right });
        }

        /// <summary>
        /// Implementation of the modulo function.
        /// </summary>        
        public void Modulo()
        {
            var right = this._stack.Pop().Value;
            var left = this._stack.Pop().Value;
            this._stack.Push(new ValueAtom { Value = left % right });
        }

        /// <summary>
        /// Implementation of the add function.
        /// </summary>
        public void Add()
        {
            var right = this._stack.Pop().Value;
            var left = this._stack.Pop().Value;
            this._stack.Push(new ValueAtom { Value = left + right });
        }

        /// <summary>
        /// Implementation of the subtract function.
        /// </summary>        
        public void Subtract()
        {
            var right = this._stack.Pop().Value;
            var left = this._stack.Pop().Value;
            this._stack.Push(new ValueAtom { Value = left - right });
        }

        /// <summary>
        /// Changes the given type to the specify type.
        /// </summary>
        /// <param name="type">The desired type for the value in the stack.</param>
        public void ConvertTo(Type type)
        {
            var result = this._stack.Pop().Value;

            if (type == typeof(DateTime))
            {
                try
                {
                    // The first attempt handles values that are already DateTime or parse in the
                    // current culture. The fallback reads strings with en-US rules, so a
                    // slash-separated date is read month first.
                    this._stack.Push(new ValueAtom { Value = Convert.ChangeType(result, type) });
                }
                catch (Exception)
                {
                    DateTime dateResult;
                    var culture = new System.Globalization.CultureInfo("en-US");
                    if (DateTime.TryParse(result, culture, System.Globalization.DateTimeStyles.None, out dateResult))
                    {
                        this._stack.Push(new ValueAtom { Value = Convert.ChangeType(dateResult, type) });
                    }
                }
            }
            else
            {
                // Non-date targets have no fallback, and a failed conversion throws.
                this._stack.Push(new ValueAtom { Value = Convert.ChangeType(result, type) });
            }
        }

        /// <summary>
        /// Evaluates a function, and puts the return value on the stack for further evaluation.
        /// </summary>
        /// <param name="numParameters">The number of parameters given in the function.</param>
        /// <param name="availableFunction">The variable num params function to pass stuff to.</param>
        public void EvaluateFunction(int numParameters, FunctionAtom.Evaluate availableFunction)
        {
            // Arguments come off the value stack last-first. Pushing them onto a second stack and
            // calling ToArray restores source order. For f(a, b, c), c, b and a are popped, and
            // the array is {a, b, c}. With zero parameters the function receives an empty array.
            var parameters = new Stack<object>();
            for (int i = 0; i < numParameters; i++)
            {
                parameters.Push(this._stack.Pop().Value);
            }
            var returnValue = availableFunction(parameters.ToArray());
            this._stack.Push(new ValueAtom { Value = returnValue });
        }

        /// <summary>
        /// Gets the ElementAtoms used in the atom collection.
        /// </summary>
        /// <returns>The collection that contains ElementAtoms, if any.</returns>
        public List<ElementAtom> GetElementDependencies()
        {
            // Every occurrence is listed, so an element referenced twice appears twice.
            return this._queue.OfType<ElementAtom>().ToList();
        }

        /// <summary>
        /// Gets the PropertyAtoms used in the atom collection.
        /// </summary>
        /// <returns>The collection that contains PropertyAtoms, if any.</returns>
        public List<PropertyAtom> GetPropertyDependencies()
        {
            // Every occurrence is listed, so a property referenced twice appears twice.
            return this._queue.OfType<PropertyAtom>().ToList();
        }
    }
}
