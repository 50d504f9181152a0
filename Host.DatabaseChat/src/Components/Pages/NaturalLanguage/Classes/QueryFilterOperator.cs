namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes
{
    /// <summary>
    /// The last three members take two or more values rather than one.
    /// </summary>
    public enum QueryFilterOperator
    {
        Equals,
        NotEquals,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        Contains,
        DoesNotContain,
        StartsWith,
        EndsWith,
        IsNull,
        IsNotNull,
        Between,
        In,
        NotIn
    }
}
