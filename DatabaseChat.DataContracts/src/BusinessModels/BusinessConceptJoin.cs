/*
 * Joins a left column to a right column, each located by its own connection profile, schema, table
 * and column, so a single join can span two profiles. Unset values read as schema dbo, an inner
 * join and a lookup relationship.
 */
namespace DatabaseChat.DataContracts.Models.BusinessModels;

/// <summary>
/// A row of public."BusinessConceptJoin": a join between two columns of a concept's sources.
/// </summary>
public sealed class BusinessConceptJoin
{
    public long BusinessConceptJoinId { get; set; }
    public long BusinessConceptId { get; set; }
    public int LeftConnectionProfileId { get; set; }
    public string LeftSchemaName { get; set; } = "dbo";
    public string LeftTable { get; set; } = "";
    public string LeftColumn { get; set; } = "";
    public int RightConnectionProfileId { get; set; }
    public string RightSchemaName { get; set; } = "dbo";
    public string RightTable { get; set; } = "";
    public string RightColumn { get; set; } = "";
    public string JoinType { get; set; } = "inner";
    public string RelationshipName { get; set; } = "";
    public string RelationshipType { get; set; } = "lookup";
}
