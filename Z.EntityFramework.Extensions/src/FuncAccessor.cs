/*
 * Accessor whose value is computed by a delegate. The delegate is either a plain function of the
 * sender, or a named function that also receives ContextName and may defer to ContextAccessor.
 * Setting a value always throws.
 */
using System;

internal class FuncAccessor : ValueAccessor
{
    private readonly Func<object, object> valueFactory;
    private readonly Func<string, object, object> namedValueFactory;
    public string ContextName;
    public ColumnDbType ContextAccessor;
    public FuncAccessor(Func<object, object> factory) : base(new System.Reflection.MemberInfo[0])
    {
        valueFactory = factory;
    }

    public FuncAccessor(string contextName, Func<string, object, object> factory, ColumnDbType contextAccessor) : base(new System.Reflection.MemberInfo[0])
    {
        ContextName = contextName;
        namedValueFactory = factory;
        ContextAccessor = contextAccessor;
    }

    public override object GetValue(object sender)
    {
        if(valueFactory != null)
        {
            return valueFactory(sender);
        }
        else
        {
            object value = namedValueFactory(ContextName, sender);

            // When the named factory hands back the sender itself (reference equality, since both
            // are typed as object), the value is read from the sender through ContextAccessor
            // instead.
            if(value == sender)
            {
                value = ContextAccessor.GetValue(sender);
            }

            return value;
        }
    }

    public override void SetValue(object obj, object value)
    {
        throw new Exception("Cannot set value to a constant variable.");
    }
}
