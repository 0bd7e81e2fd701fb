/*
 * Resolves a dotted and indexed property path, such as Items[2].Name, by reflection against the
 * context object and reads its value on demand. The constructor only copies the path's tokens out
 * of the shared collection. GetProperty walks those tokens on the first PropInfo read or on
 * RefreshContext, keeping the owner of the final property, its PropertyInfo and any pending
 * indexer arguments. Each object reached that implements INotifyPropertyChanged is subscribed, and
 * a change to a name in the path re-runs the walk and raises ContextPropertyChanged. A failed walk
 * leaves the atom reading null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    public sealed class PropertyAtom : ValueAtom
    {
        /// <summary>
        /// Only the path's tokens, for example Items [ 2 ] . Name; each walk resets this collection
        /// and reads it from the start.
        /// </summary>
        private TokenCollection _tokens { get; set; }
        /// <summary>
        /// Root of every walk; it holds the IConditionContext given to the constructor.
        /// </summary>
        private object _parentContext { get; set; }
        private PropertyInfo _propInfo = null;
        /// <summary>
        /// Object that owns the final property, set only by a completed walk and null after a
        /// failure.
        /// </summary>
        private object _context = null;

        /// <summary>
        /// The PropertyInfo for this property
        /// </summary>
        public PropertyInfo PropInfo
        {
            get
            {
                // After a failed walk _propInfo stays null, so every later read, including each
                // GetValue, runs the walk again.
                if (_propInfo == null)
                {
                    GetProperty(_tokens, _parentContext);
                }
                return _propInfo;
            }

            private set
            {
                _propInfo = value;
            }
        }

        /// <summary>
        /// The name of this Property
        /// </summary>
        public string PropertyName
        {
            get
            {
                return string.Join(null, _tokens.ToList());
            }
        }

        /// <summary>
        /// The context which contains this property.
        /// </summary>
        public object Context
        {
            get
            {
                return _parentContext;
            }
            private set
            {
                _parentContext = value;
            }
        }

        /// <summary>
        /// If this Property is an indexed property, this contains the values used to get the Property
        /// 
        /// (i.e. Properties that look like Collection[1, 2, 3].)
        /// </summary>
        public object[] IndexValues { get; private set; }
        
        public override object GetValue()
        {
            // The PropInfo getter runs first and may trigger resolution before _context is
            // checked; null comes back unless both are set, and IndexValues is passed when the
            // last step was an indexer.
            return (PropInfo != null && _context != null) ? (IndexValues == null) ? PropInfo?.GetValue(_context) : PropInfo?.GetValue(_context, IndexValues) : null;
        }

        
        /// <summary>
        /// Called after a relevant change has been re-resolved, with this atom as sender and the
        /// original event arguments.
        /// </summary>
        public PropertyChangedEventHandler ContextPropertyChanged;

        /// <summary>
        /// Objects currently subscribed, kept so the next walk can unsubscribe them before
        /// subscribing afresh.
        /// </summary>
        private List<INotifyPropertyChanged> contexts = new List<INotifyPropertyChanged>();

        public PropertyAtom(TokenCollection tokens, IConditionContext context)
        {
            _parentContext = context;
            List<Token> propTokens = new List<Token>();
            if (tokens.Current() != null)
            {
                if (tokens.Current() is WordToken)
                {
                    string token = tokens.Current().Text;
                    propTokens.Add(tokens.Current());
                    // Must handle nested properties
                    while (tokens.Peek() != null)
                    {
                        // For A.B[1].C the copied tokens are A . B [ 1 ] . C, and the collection
                        // is left on C.
                        if (tokens.Peek().Text == ".")
                        {
                            propTokens.Add(tokens.Next());
                            propTokens.Add(tokens.Next());
                        }
                        else if (tokens.Peek().Text == "[")
                        {
                            // Copies tokens up to and including ']'; if the ']' is missing this
                            // will reach the end of the input and throw. The '[' is taken first, so
                            // an index that follows another, as in A[1][2], is copied too.
                            propTokens.Add(tokens.Next());
                            while (tokens.Current().Text != "]")
                            {
                                propTokens.Add(tokens.Next());
                            }
                        }
                        else
                            break;
                    }
                    // The shared collection is left on the path's last token, so the parser's Next
                    // moves past the whole path.
                    _tokens = new TokenCollection(propTokens);
                }
                else
                {
                    throw new InvalidOperationException("Unexpected token " + tokens.Current().Text + " was found but a property name was expected.");
                }
            }
            
        }

        public void RefreshContext()
        {
            // Re-runs the walk from the root, replacing the subscriptions and the stored owner,
            // property and index values.
            GetProperty(_tokens, _parentContext);
        }

        /// <summary>
        /// Errors are swallowed at the end, so a path that cannot be resolved reads as null rather
        /// than throwing; the objects reached before the error stay watched.
        /// </summary>
        private void GetProperty(TokenCollection tokens, object context)
        {
            try
            {
                // Handlers from the previous walk are removed first so that repeated walks do not
                // stack duplicate subscriptions.
                tokens.Reset();
                foreach (INotifyPropertyChanged oldContext in this.contexts)
                {
                    oldContext.PropertyChanged -= this.OnContextPropertyChanged;
                }
                this.contexts.Clear();

                object lastContext = context;
                // The root is watched too, so a change to the first name in the path also triggers
                // a re-walk.
                INotifyPropertyChanged changedHost = lastContext as INotifyPropertyChanged;
                if (changedHost != null)
                {
                    this.contexts.Add(changedHost);
                }


                PropertyInfo propInfo = null;
                object[] indexValues = null;

                // With a null root or an empty path nothing is walked, and the owner, property and
                // index values from any earlier walk are kept.
                if (tokens.Current() != null && lastContext != null)
                {
                    if (tokens.Current() is WordToken)
                    {
                        string token = tokens.Current().Text;
                        // Matching ignores case and includes public instance properties inherited
                        // from base types; a missing name gives a null propInfo rather than an
                        // exception, so the next step or GetValue sees null.
                        BindingFlags bindingFlags = BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
                        try
                        {
                            propInfo = lastContext.GetType().GetProperty(token, bindingFlags);
                        }
                        catch
                        {
                            throw new InvalidOperationException("Property " + token + " does not exist in context " + lastContext.GetType().Name);
                        }

                        while (tokens.Peek() != null)
                        {
                            if (tokens.Peek().Text == ".")
                            {
                                // Moves over the dot to the next name; the current property is
                                // then read, applying any pending index arguments, to get the
                                // object that owns that name.
                                tokens.Next();
                                tokens.Next();
                                token = tokens.Current().Text;

                                // Get the nested property.
                                lastContext = (indexValues == null) ? propInfo.GetValue(lastContext) : propInfo.GetValue(lastContext, indexValues);
                                INotifyPropertyChanged c = lastContext as INotifyPropertyChanged;
                                if (c != null)
                                {
                                    this.contexts.Add(c);
                                }

                                try
                                {
                                    // A null object in the middle of the path stops resolution, so
                                    // the value reads as null; the objects above it stay watched.
                                    if (lastContext == null) break;
                                    propInfo = lastContext.GetType().GetProperty(token, bindingFlags);
                                }
                                catch
                                {
                                    throw new InvalidOperationException("Property " + token + " does not exist in context " + lastContext?.GetType().Name);
                                }
                                // Any pending index arguments were used by the read above, so they
                                // are cleared.
                                indexValues = null;
                            }
                            else if (tokens.Peek().Text == "[")
                            {
                                // Moves over the '[' to the first argument; each argument is taken
                                // as token text and commas are skipped, so Grid[1, 2] gives "1"
                                // and "2".
                                tokens.Next();
                                tokens.Next();
                                List<object> indexArgs = new List<object>();

                                while (tokens.Current().Text != "]")
                                {
                                    indexArgs.Add(tokens.Current().Text);
                                    tokens.Next();
                                    if (tokens.Current().Text == ",") tokens.Next();
                                }

                                // Get the nested property.

                                lastContext = (indexValues == null) ? propInfo.GetValue(lastContext) : propInfo.GetValue(lastContext, indexValues);
                                // The indexed collection itself is watched, since the path step
                                // resolved to it.
                                INotifyPropertyChanged c = lastContext as INotifyPropertyChanged;
                                if (c != null)
                                {
                                    this.contexts.Add(c);
                                }

                                try
                                {
                                    // Looks for the type's Item property, which is how C# indexers
                                    // appear through reflection; an array has none, so its elements
                                    // are read through IList<T>.
                                    propInfo = (propInfo.PropertyType.IsArray ? typeof(IList<>).MakeGenericType(propInfo.PropertyType.GetElementType()) : propInfo.PropertyType).GetProperties().FirstOrDefault(p => p.Name == "Item");
                                }
                                catch
                                {
                                    throw new InvalidOperationException("Property " + token + " does not exist in context " + lastContext.GetType().Name);
                                }

                                // When the type has no Item property, propInfo is null here; the
                                // exception that follows is caught by the outer handler and the
                                // atom reads null.
                                var indexParams = propInfo.GetIndexParameters();
                                if (!indexParams.Any())
                                {
                                    throw new InvalidOperationException("Property " + token + " in context " + lastContext.GetType().Name + " does not contain an indexer");
                                }

                                var indexArgValues = new List<object>();
                                for (var i = 0; i < indexArgs.Count; i++)
                                {
                                    // Each text argument is converted to its indexer parameter's
                                    // type, so "2" becomes int 2 for an int indexer; text that
                                    // cannot be converted throws and the atom reads null.
                                    indexArgValues.Add(Convert.ChangeType(indexArgs[i], indexParams[i].ParameterType));
                                }

                                // These arguments stay pending until the next dot or GetValue
                                // applies them: for Items[2] the owner is the Items collection,
                                // the property is Item, and IndexValues holds 2.
                                indexValues = indexArgValues.ToArray();
                            }
                            else
                                break;
                        }

                        // The results are stored only once the whole path has been walked.
                        _context = lastContext;
                        PropInfo = propInfo;
                        IndexValues = indexValues;
                    }
                    else
                    {
                        throw new InvalidOperationException("Unexpected token " + tokens.Current().Text + " was found but a property name was expected.");
                    }
                }

            }
            catch (Exception)
            {
                // Clearing PropInfo makes the next read retry the walk.
                _context = null;
                PropInfo = null;
                IndexValues = null;
            }

            foreach (INotifyPropertyChanged newContext in this.contexts)
            {
                newContext.PropertyChanged += this.OnContextPropertyChanged;
            }
        }


        private void OnContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Re-resolves only when the changed name appears in this path, ignoring case as the path
            // is resolved; a change on an unrelated property of a watched object is ignored.
            if (_tokens.ToList().Any(t => string.Equals(t.Text, e.PropertyName, StringComparison.OrdinalIgnoreCase)))
            {
                // The path is resolved again before listeners are told, so a listener that calls
                // GetValue sees the new path.
                GetProperty(_tokens, _parentContext);
                this.ContextPropertyChanged?.Invoke(this, e);
            }
        }
    }
}
