namespace DatabaseChat.DataContracts.Models.NaturalLanguage;

/// <summary>
/// Where a synonym came from. Member order is the sort order of BuildTableSynonyms within a
/// table (the order in which it adds a table's terms).
/// </summary>
public enum SynonymSource
{
    ApplicationGenerated,
    BusinessContextGenerated,
    ConventionGenerated
}
