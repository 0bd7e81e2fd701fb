/*
 * Tests ConditionParser, which parses expression text against an optional IConditionContext and
 * reads its result through Value. The nested Component supplies element values by id, maps names
 * to element ids, gives wheels as sub-components and raises PropertyChanged for its properties.
 * After RefreshDependancies, a condition raises PropertyChanged for Value when an element or
 * property it reads changes, including objects swapped along a property path. Malformed input
 * either throws at parse time or gives a null value with a log entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using ALRATRA.Logging;
using Xunit;

namespace BRIRAVIK.Tools.ConditionEvaluator.Tests
{
    public class ConditionTests
    {
        /// <summary>
        /// A component as the services hand it in: elements by id, named through a map, wheels as
        /// sub-components, and a plain property.
        /// </summary>
        private class Component : IConditionContext, INotifyPropertyChanged
        {
            /// <summary>
            /// Element values keyed by element id; writing here directly raises no event, unlike
            /// SetValue.
            /// </summary>
            public Dictionary<string, object> Values = new Dictionary<string, object>();
            /// <summary>
            /// Maps a property name used after $ in an expression to its element id.
            /// </summary>
            public Dictionary<string, string> Ids = new Dictionary<string, string>();
            /// <summary>
            /// Wheels are reached by 1-based position, so $Wheel[2] reads Wheels[1].
            /// </summary>
            public List<Component> Wheels = new List<Component>();
            /// <summary>
            /// Nested lists and the array let index chains be tested on a property path.
            /// </summary>
            public List<List<string>> Grades { get; } = new List<List<string>>();
            public string[] Codes { get; set; }
            private string _shop;
            private Component _owner;

            public string Shop
            {
                get { return _shop; }
                // Raising PropertyChanged here is what lets a condition reading Shop follow its
                // changes.
                set { _shop = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Shop))); }
            }

            public Component Owner
            {
                get { return _owner; }
                // Replacing Owner raises the event so conditions reading through Owner move to the
                // new object.
                set { _owner = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Owner))); }
            }

            public void SetValue(string id, object value)
            {
                Values[id] = value;
                // Raises the change with the element id so a condition can ignore elements it does
                // not read.
                ElementValueChanged?.Invoke(this, new ElementValueChangedEventArgs { ElementID = id });
            }

            public object GetElementValue(string elementId) => Values.TryGetValue(elementId, out var v) ? v : null;
            public string GetElementID(string propertyName) => Ids.TryGetValue(propertyName, out var id) ? id : null;
            public IConditionContext GetSubComponent(string componentType, int position) =>
                componentType == "Wheel" && position <= Wheels.Count ? Wheels[position - 1] : null;
            public event EventHandler<ElementValueChangedEventArgs> ElementValueChanged;
            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Parses with no context, so only literals and functions can be evaluated.
        /// </summary>
        private static object Evaluate(string expression) => ConditionParser.Parse(null, expression).Value;

        [Fact]
        public void Operators_functions_and_conversions_evaluate()
        {
            // Multiplication binds before addition, giving 7, and the line break counts as
            // whitespace.
            Assert.Equal(true, Evaluate("1 + 2 * 3 == 7\r\n&& !false"));
            // 5 % 6 is 5, and whole numbers stay int.
            Assert.Equal(5, Evaluate("(8 - 3) % 6"));
            // A decimal literal makes the division double: 2.5.
            Assert.Equal(2.5, Evaluate("5.0 / 2"));
            Assert.Equal(true, Evaluate("2 < 2.5 || 1 > 2"));
            Assert.Equal(true, Evaluate("\"B\" != \"A\" && null == null"));
            // Pow returns a double, so 8 + 2 comes out as 10.0.
            Assert.Equal(10.0, Evaluate("Pow(2, 3) + Abs(-2)"));
            Assert.Equal("W-12", Evaluate("Format(\"{0}-{1}\", \"W\", 12)"));
            // The first argument is a comma-separated list matched item by item: "A, BC" has no
            // item B.
            Assert.Equal(true, Evaluate("Contains(\"A, B, C\", \"B\") && !Contains(\"A, BC\", \"B\")"));
            Assert.Equal(43, Evaluate("Int32(\"42\") + 1"));
            Assert.Equal(new DateTime(2020, 3, 4), Evaluate("DateTime(\"2020-03-04\")"));
        }

        [Fact]
        public void Compare_and_Max_order_a_whole_number_against_a_decimal_one()
        {
            // The int is compared against the double by value, so 2 sorts below 2.5.
            Assert.Equal(-1, Evaluate("Compare(2, 2.5)"));
            Assert.Equal(2.5, Evaluate("Max(1, 2.5, 2)"));
        }

        [Fact]
        public void Element_values_are_read_from_the_context_and_changes_notify()
        {
            var component = new Component { Shop = "ABC" };
            component.Ids["Diameter"] = "E-100";
            component.Values["E-100"] = 36.6;
            component.Wheels.Add(new Component());
            component.Wheels.Add(new Component());
            component.Wheels[1].Values["Grade"] = "B";

            // $Diameter goes through Ids to E-100 (36.6), $Wheel[2].Grade reads the second wheel,
            // and "shop" finds the Shop property despite the case.
            Condition condition = ConditionParser.Parse(component, "$Diameter >= 36.5 && $Wheel[2].Grade == \"B\" && shop == \"ABC\"");
            Assert.Equal(true, condition.Value);

            var changes = new List<string>();
            // Subscribes the condition to the events of what it reads; changes before this call go
            // unnoticed.
            condition.RefreshDependancies();
            condition.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
            // An element the condition does not read raises no change.
            component.SetValue("E-999", 1);
            Assert.Empty(changes);
            // 36.4 fails the diameter term, which flips Value once.
            component.SetValue("E-100", 36.4);
            Assert.Equal(new[] { "Value" }, changes);
            Assert.Equal(false, condition.Value);

            component.SetValue("E-100", 37);
            component.Shop = "XYZ";
            // The element and the Shop change each add one, three in all; Shop "XYZ" keeps the
            // result false even though 37 passes.
            Assert.Equal(3, changes.Count);
            Assert.Equal(false, condition.Value);
        }

        [Fact]
        public void A_property_path_through_a_missing_object_reads_null_and_follows_the_one_set_later()
        {
            var component = new Component { Owner = new Component { Shop = "ABC" } };
            Condition condition = ConditionParser.Parse(component, "Owner.Shop == \"ABC\"");
            condition.RefreshDependancies();
            var changes = 0;
            condition.PropertyChanged += (s, e) => changes++;

            component.Owner = null;
            // A null Owner makes the path read null, so the comparison is false.
            Assert.Equal(false, condition.Value);
            component.Owner = new Component { Shop = "ABC" };
            // Both swaps raise a change, and the second proves the condition now listens to the
            // new owner.
            Assert.Equal(2, changes);
            Assert.Equal(true, condition.Value);
        }

        [Fact]
        public void A_property_path_that_fails_to_resolve_reads_null_and_follows_the_one_set_later()
        {
            var owner = new Component();
            owner.Grades.Add(new List<string> { "A" });
            var component = new Component { Owner = owner };
            Condition condition = ConditionParser.Parse(component, "Owner.Grades[0][0] == \"A\"");
            condition.RefreshDependancies();
            var changes = 0;
            condition.PropertyChanged += (s, e) => changes++;

            // The new owner has no grades, so Grades[0] cannot be read and the path gives null.
            component.Owner = new Component();
            Assert.Equal(false, condition.Value);
            component.Owner = owner;
            Assert.Equal(2, changes);
            Assert.Equal(true, condition.Value);
        }

        [Fact]
        public void A_property_path_reads_through_chained_indexes()
        {
            var component = new Component();
            component.Grades.Add(new List<string> { "A", "B" });
            object value = null;
            // Running on a task with a 10 second wait fails the test if evaluation hangs instead
            // of blocking the run.
            Assert.True(Task.Run(() => value = ConditionParser.Parse(component, "Grades[0][1] == \"B\"").Value).Wait(10000));
            Assert.Equal(true, value);
            Assert.Equal(true, ConditionParser.Parse(new Component { Codes = new[] { "A", "B" } }, "Codes[1] == \"B\"").Value);
        }

        [Fact]
        public void A_malformed_expression_is_reported()
        {
            var error = Assert.Throws<InvalidOperationException>(() => ConditionParser.Parse(null, "1 # 2"));
            // The position is the zero-based index of the token in the text.
            Assert.Equal("Unknown token '#' at position 2.", error.Message);

            // A fresh temporary folder gives the log file a place that the test can read and then
            // remove.
            Logger.LogFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Logger.ChangeLevel(Logger.ALRATRALevel.Info);
            try
            {
                // An unbalanced bracket does not throw; Value is null and the failure, with its
                // expression, is written to the log.
                Assert.Null(Evaluate("(1 + 2"));
                Assert.Contains("Condition '(1 + 2' failed", File.ReadAllText(Logger.CurrentLogFileName));
            }
            finally
            {
                // Runs even when an assertion fails, removing the folder and its log file.
                Directory.Delete(Logger.LogFolder, true);
            }
        }
    }
}
