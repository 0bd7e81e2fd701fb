/*
 * Holds an expression and a ConditionInterpreter, and exposes the interpreted result as Value.
 * After RefreshDependancies subscribes to the interpreter's element contexts and property atoms,
 * any change in a matching dependency raises PropertyChanged for Value. Value is recomputed on
 * each read. Interpretation errors are logged, wrapped in ConditionException, and turned into
 * null.
 */
using System;
using System.ComponentModel;
using System.Linq;
using ALRATRA.Logging;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    [Serializable]
    public class Condition : INotifyPropertyChanged
    {
        private string _expression;

        public string Expression
        {
            get => _expression;
            set
            {
                // Unchanged assignments return early, so no change notification is raised for
                // them.
                if (Equals(value, _expression))
                    return;

                _expression = value;
                OnPropertyChanged();
            }
        }

        public ConditionInterpreter Interpreter { get; set; }

        public Condition()
        {

        }

        public Condition(ConditionInterpreter interpreter, string expression)
        {
            Interpreter = interpreter;
            Expression = expression;
        }

        public void RefreshDependancies()
        {
            try
            {
                // Because || binds looser than &&, this returns when there is no interpreter, or
                // when both dependency lists are null or empty.
                if (Interpreter == null || !(Interpreter.GetElementDependencies()?.Any() ?? false) && !(Interpreter.GetPropertyDependencies()?.Any() ?? false))
                {
                    return;
                }

                foreach (ElementAtom elementAtom in Interpreter.GetElementDependencies())
                {
                    // Detaches from the context held before RefreshContext, so a replaced context
                    // stops triggering updates and a kept one is not subscribed twice.
                    if (elementAtom.Context != null)
                    {
                        elementAtom.Context.ElementValueChanged -= ContextOnElementValueChanged;
                    }

                    elementAtom.RefreshContext();

                    if (elementAtom.Context != null)
                    {
                        elementAtom.Context.ElementValueChanged += ContextOnElementValueChanged;
                    }
                }

                foreach (PropertyAtom propertyAtom in Interpreter.GetPropertyDependencies())
                {
                    // Removing before adding leaves one handler per atom across repeated
                    // refreshes.
                    propertyAtom.ContextPropertyChanged -= PropertyContextOnPropertyChanged;
                    propertyAtom.RefreshContext();
                    propertyAtom.ContextPropertyChanged += PropertyContextOnPropertyChanged;
                }

                // Notifies listeners once after rewiring, since the refreshed contexts may yield a
                // different result.
                Update();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                // Logs, then rethrows, so callers still see the failure.
                throw;
            }
        }

        private void PropertyContextOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Interpreter.GetPropertyDependencies().Any(atom => atom == sender))
            {
                Update();
            }
        }

        private void ContextOnElementValueChanged(object sender, ElementValueChangedEventArgs e)
        {
            // Both the context and the element ID must match, since a shared context also reports
            // elements this condition does not use.
            if (Interpreter.GetElementDependencies().Any(atom => atom.Context == sender && e.ElementID == atom.ElementID))
                Update();
        }

        private void Update()
        {
            OnPropertyChanged(nameof(Value));
        }

        public object Value => GetValue();

        private object GetValue()
        {
            if (Interpreter is null)
                return null;

            try
            {
                return Interpreter?.Interpret();
            }
            catch (Exception ex)
            {
                // Swallows the failure after logging, so readers of Value get null instead of an
                // exception.
                Logger.LogException(new ConditionException(Expression, ex));
                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
