/*
 * Holds one alternative name for a concept field, linked to that field by BusinessConceptFieldId.
 */
namespace DatabaseChat.DataContracts.Models.BusinessModels;

/// <summary>
/// A row of public."BusinessConceptFieldAlias".
/// </summary>
public sealed class BusinessConceptFieldAlias
{
    public long BusinessConceptFieldAliasId { get; set; }
    public long BusinessConceptFieldId { get; set; }
    public string Alias { get; set; } = "";
}
