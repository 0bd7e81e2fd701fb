namespace Z.EntityFramework.Classic.Internal
{
    /// <summary>The relational table that a conceptual entity is mapped to.</summary>
    public class RelationalTableView
    {
    }

    /// <summary>One scalar property of a conceptual entity mapped to a column.</summary>
    public class ScalarMapping
    {
    }
}
