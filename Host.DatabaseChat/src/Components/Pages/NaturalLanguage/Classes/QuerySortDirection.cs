namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes
{
    /// <summary>
    /// Specifies the sort direction.
    /// </summary>
    public enum QuerySortDirection
    {
        /// <summary>Ascending order (A-Z, 0-9)</summary>
        Ascending,
        /// <summary>Descending order (Z-A, 9-0)</summary>
        Descending
    }
}
