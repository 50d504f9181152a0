/*
 * Pairs a primary column with a related column; schema defaults to dbo.
 */
namespace Host.DatabaseChat.Models;

public class RelationshipColumnMapping
{
    public string PrimaryColumn { get; set; } = "";
    public string RelatedColumn { get; set; } = "";
    public string RelatedSchema { get; set; } = "dbo";
}
