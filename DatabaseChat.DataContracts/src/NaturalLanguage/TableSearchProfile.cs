/*
 * Gathers, for one table, its search terms and its date and numeric column names as sets.
 */
namespace DatabaseChat.DataContracts.Models.NaturalLanguage;

public sealed record TableSearchProfile(
    string TableName,
    HashSet<string> SearchTerms,
    HashSet<string> DateColumns,
    HashSet<string> NumericColumns);
