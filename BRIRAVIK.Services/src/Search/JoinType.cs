namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// How a condition joins the conditions before it. The callers name the same two joins
    /// several ways: AndAlso, Inner and InnerJoin are And; OrElse is Or.
    /// </summary>
    public enum JoinType
    {
        And,
        Or,
        AndAlso = And,
        Inner = And,
        InnerJoin = And,
        OrElse = Or
    }
}
