namespace Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes
{
    /// <summary>
    /// Specifies a date range preset for filtering.
    /// </summary>
    public enum QueryDateRangeType
    {
        /// <summary>Today's date</summary>
        Today,
        /// <summary>Yesterday's date</summary>
        Yesterday,
        /// <summary>Current week</summary>
        ThisWeek,
        /// <summary>Last week</summary>
        LastWeek,
        /// <summary>Current month</summary>
        ThisMonth,
        /// <summary>Last month</summary>
        LastMonth,
        /// <summary>Current quarter</summary>
        ThisQuarter,
        /// <summary>Last quarter</summary>
        LastQuarter,
        /// <summary>Current year</summary>
        ThisYear,
        /// <summary>Last year</summary>
        LastYear,
        /// <summary>Last 7 days</summary>
        Last7Days,
        /// <summary>Last 30 days</summary>
        Last30Days,
        /// <summary>Last 90 days</summary>
        Last90Days,
        /// <summary>Custom date range</summary>
        Custom
    }
}
