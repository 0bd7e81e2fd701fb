using System;
using System.Collections.Generic;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    /// <summary>
    /// Value from the host context written as '$Name' or '$Type[n].Name'; the context and element
    /// id are resolved again on every read.
    /// </summary>
    public class ElementAtom : ValueAtom
    {
        private TokenCollection _tokens { get; set; }
        private IConditionContext _parentContext { get; set; }

        /// <summary>
        /// The UUID that identifies this element.
        /// </summary>
        public string ElementID { get; set; }

        /// <summary>
        /// The IConditionContext that contains this element.
        /// </summary>
        public IConditionContext Context { get; set; }
        
        /// <summary>
        /// Rebuilds the context from the saved tokens each time, so a sub-component that appears or
        /// moves after parsing is still found.
        /// </summary>
        public void RefreshContext()
        {
            _tokens.Reset();
            Context = GetSubContext(_tokens, _parentContext);
            if (_tokens.Current() == null) return;
            string prop = _tokens.Current().Text;
            var id = Context?.GetElementID(prop);
            // When the context has no id for the name, the name itself is used as the element id.
            if (id != null) prop = id;


            if(prop != null)
            {
                ElementID = prop;
            }
        }

        public override object GetValue()
        {
            RefreshContext();
            // A null context, for example when a sub-component does not exist, yields null rather
            // than throwing.
            return Context?.GetElementValue(ElementID);
        }
        
        /// <summary>
        /// Consumes tokens from the shared cursor; it must leave the cursor on the last token it
        /// used, because the parser calls Next after it.
        /// </summary>
        public ElementAtom(TokenCollection tokens, IConditionContext context)
        {
            _parentContext = context;
            List<Token> propTokens = new List<Token>();
            propTokens.Add(tokens.Current());
            // Drop the '$';
            tokens.Next();
            if(tokens.Current() != null)
            {
                // An indexed form is assumed to be exactly Name [ n ] . Prop, which is six tokens
                // including the '$', taken without checking them.
                if (tokens.Peek()?.Text == "[")
                {
                    propTokens.Add(tokens.Current());
                    tokens.Next();
                    propTokens.Add(tokens.Current());
                    tokens.Next();
                    propTokens.Add(tokens.Current());
                    tokens.Next();
                    propTokens.Add(tokens.Current());
                    tokens.Next();
                    propTokens.Add(tokens.Current());
                    tokens.Next();
                    // One more for the ']'.
                    propTokens.Add(tokens.Current());
                }
                // This could/should be a number token, a special token, or a WordToken
                else if (tokens.Peek() == null || tokens.Peek() is SpecialToken)
                {
                    propTokens.Add(tokens.Current());
                }
                else
                {
                    throw new InvalidOperationException("Unexpected token " + tokens.Current().Text + " was found but a property name was expected.");
                }
            }

            _tokens = new TokenCollection(propTokens);
            
            RefreshContext();
        }


        // Get the subcontext.
        // Element atom had the form of '$Child.$Grandchild'
        // We want to return a context that is the same type as 'Child'
        // Or return null if the given context does not exist;
        private IConditionContext GetSubContext(TokenCollection tokens, IConditionContext context)
        {
            if(tokens.Current()?.Text == "$")
            {
                tokens.Next();
            }

            // Only a name followed by '[' opens a sub-context; otherwise the given context is kept
            // for the plain name.
            if (tokens.Peek()?.Text == "[")
            {
                string type = tokens.Current().Text;
                tokens.Next();
                // tokens.Peek() should be a number.
                
                var token = tokens.Next();
                if (token != null && token.GetType() == typeof(NumberToken))
                {
                    int position;
                    bool success = int.TryParse(token.Text, out position);
                    if (success)
                    {
                        // For example: $Sponges[1].
                        // type == "Sponges", position (i.e. index) == 1.
                        var subContext = context?.GetSubComponent(type, position);
                        // The sub-context is fetched before ']' is checked, but it is only
                        // returned when the closing bracket is found.
                        token = tokens.Next();
                        // token should be ']'
                        if(token != null && token.Text == "]")
                        {
                            token = tokens.Next();
                            if (token != null && token.Text == ".")
                            {
                                // For example, if property is Foo => Sponges[1].Foo, Return the context for Sponge[1].
                                token = tokens.Next();
                                // Recursion allows chains such as $A[1].$B[2].Prop, with each
                                // level resolved against the previous sub-context.
                                return GetSubContext(tokens, subContext);
                            }
                            else // End of the property?
                            {
                                // For example, if the property is Foo => Sponges[1], Retuen the context for Sponge[1], not
                                // the context for the property Sponges[1].Foo.
                                return subContext;
                            }
                        }
                    }
                }
            }
            // Any deviation from the indexed pattern falls back to the context that was passed in.
            return context;
        }
    }
    
}
