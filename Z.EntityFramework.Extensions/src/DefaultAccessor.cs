/// <summary>
/// Accessor with no members whose IsFixed flag makes IsReadOnly report true.
/// </summary>
internal class DefaultAccessor : ValueAccessor
{
    public DefaultAccessor() : base(new System.Reflection.MemberInfo[0])
    {
        IsFixed = true;
    }
}
