namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes
{
    /// <summary>
    /// Specifies the logical operator for combining filter conditions.
    /// </summary>
    public enum QueryLogicalOperator
    {
        /// <summary>Combine conditions with AND</summary>
        And,
        /// <summary>Combine conditions with OR</summary>
        Or
    }
}
