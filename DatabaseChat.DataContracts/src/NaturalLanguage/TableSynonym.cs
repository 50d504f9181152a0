/*
 * Pairs a table with one search term and the source of that term.
 */
namespace DatabaseChat.DataContracts.Models.NaturalLanguage;

public sealed record TableSynonym(
    string TableName,
    string Term,
    SynonymSource Source);
