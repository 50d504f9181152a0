namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes
{
    /// <summary>
    /// Specifies the type of join between tables.
    /// </summary>
    public enum QueryJoinType
    {
        /// <summary>Auto-detect relationships</summary>
        Auto,
        /// <summary>Inner join - only matching records</summary>
        Inner,
        /// <summary>Left join - all records from left table</summary>
        Left,
        /// <summary>Right join - all records from right table</summary>
        Right,
        /// <summary>Full outer join</summary>
        Full,
        /// <summary>Natural join based on common columns</summary>
        Natural,
        /// <summary>Manual join with specified ON clause</summary>
        Manual
    }
}
