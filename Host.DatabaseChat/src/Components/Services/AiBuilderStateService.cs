/*
 * Holds the query builder's inputs as plain mutable properties with defaults: a question, a
 * primary and a related table, a relationship type, and manual column mappings.
 */
namespace Host.DatabaseChat.Components.Services;

using System.Collections.Generic;

public class AiBuilderStateService
{
    public string Question { get; set; } = "";

    public string PrimaryTable { get; set; } = "";

    public string RelatedTable { get; set; } = "";

    public string RelationshipType { get; set; } = "User-defined relationship mappings";

    public List<string> ManualColumnMappings { get; set; } = new();
}
