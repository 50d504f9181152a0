/*
 * Holds one named business metric as settable text fields and string lists, with no logic of its
 * own. Every string and list starts empty rather than null, so callers can read them or append
 * without null checks.
 */
using System.Collections.Generic;

namespace DatabaseChat.DataContracts.Models.BusinessModels;

/// <summary>
/// Business metric definition.
/// </summary>
public sealed class BusinessMetricDefinition
{
    public long BusinessMetricDefinitionId { get; set; }
    public int? DatabaseConnectionProfileId { get; set; }
    public string Name { get; set; } = "";
    public string BusinessMeaning { get; set; } = "";
    public string CalculationConcept { get; set; } = "";
    public List<string> RequiredRelationships { get; set; } = new();
    public List<string> Filters { get; set; } = new();
    public string DateBasis { get; set; } = "";
    public List<string> SemanticDependencies { get; set; } = new();
    public List<string> Aliases { get; set; } = new();
    /// <summary>
    /// Both flags default to true, so a new definition is authoritative and active until changed.
    /// </summary>
    public bool IsAuthoritative { get; set; } = true;
    public bool IsActive { get; set; } = true;
    public System.DateTimeOffset CreatedUtc { get; set; }
    public System.DateTimeOffset? ModifiedUtc { get; set; }
}
