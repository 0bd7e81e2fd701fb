/*
 * Accessor that returns the same stored object whatever sender it is given, and throws on any
 * attempt to set a value.
 */
using System;

internal class ConstantAccessor : ValueAccessor
{
    internal readonly object Value;
    public ConstantAccessor(object value) : base(new System.Reflection.MemberInfo[0])
    {
        Value = value;
    }

    public override object GetValue(object sender)
    {
        return Value;
    }

    public override void SetValue(object obj, object value)
    {
        throw new Exception("Cannot set value to a constant variable.");
    }
}
