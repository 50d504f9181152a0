namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes
{
    /// <summary>
    /// Specifies the type of aggregation to apply to a column.
    /// </summary>
    public enum QueryAggregateType
    {
        /// <summary>Count of rows</summary>
        Count,
        /// <summary>Count of distinct values</summary>
        CountDistinct,
        /// <summary>Sum of values</summary>
        Sum,
        /// <summary>Average of values</summary>
        Average,
        /// <summary>Minimum value</summary>
        Minimum,
        /// <summary>Maximum value</summary>
        Maximum
    }
}
