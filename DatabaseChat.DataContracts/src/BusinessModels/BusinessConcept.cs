/*
 * Gathers a concept's name, description and examples with its sources, mapped fields, joins and
 * metric definitions. Each child list starts empty rather than null, each string starts empty, and
 * a new concept starts active.
 */
namespace DatabaseChat.DataContracts.Models.BusinessModels;

/// <summary>
/// A row of public."BusinessConcept" with its child rows.
/// </summary>
public sealed class BusinessConcept
{
    public long BusinessConceptId { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Examples { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public List<BusinessConceptSource> Sources { get; set; } = new();
    public List<BusinessConceptField> Fields { get; set; } = new();
    public List<BusinessConceptJoin> Joins { get; set; } = new();
    public List<BusinessMetricDefinition> Metrics { get; set; } = new();
}
