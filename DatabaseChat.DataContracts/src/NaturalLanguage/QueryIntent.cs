/*
 * Holds a question's text, its tables, an optional date table, column and range, and an optional
 * Top count.
 */
namespace DatabaseChat.DataContracts.Models.NaturalLanguage;

public sealed record QueryIntent(
    string Text,
    HashSet<string> Tables,
    string? DateTable,
    string? DateColumn,
    string? DateRange,
    int? Top);
