/*
 * Pairs a left table and column with a right table and column for a join.
 */
namespace DatabaseChat.DataContracts.Models.NaturalLanguage;

public sealed record JoinRule(
    string LeftTable,
    string LeftColumn,
    string RightTable,
    string RightColumn);
