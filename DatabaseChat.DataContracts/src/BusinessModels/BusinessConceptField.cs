/*
 * Maps one concept field onto a physical column, located by connection profile, catalog, schema,
 * table and column name. It records the role and alias of the source it comes from, optional type
 * hints, flags for display, filtering, key-likeness and measures, and its own list of aliases.
 */
namespace DatabaseChat.DataContracts.Models.BusinessModels;

/// <summary>
/// A row of public."BusinessConceptField": one mapped column of a concept source.
/// </summary>
public sealed class BusinessConceptField
{
    public long BusinessConceptFieldId { get; set; }
    public long BusinessConceptId { get; set; }
    public int ConnectionProfileId { get; set; }
    public string SourceRole { get; set; } = "";
    public string SourceAlias { get; set; } = "";
    public string InitialCatalog { get; set; } = "";
    public string ConceptField { get; set; } = "";
    /// <summary>
    /// A row that sets no schema reads as dbo.
    /// </summary>
    public string SchemaName { get; set; } = "dbo";
    public string TableName { get; set; } = "";
    public string ColumnName { get; set; } = "";
    public string Description { get; set; } = "";
    public string? DataType { get; set; }
    public string? SemanticType { get; set; }
    public string? NumericSemantic { get; set; }
    public bool IsPrimaryKeyLike { get; set; }
    public bool IsDefaultDisplay { get; set; }
    /// <summary>
    /// A new field counts as filterable unless a row says otherwise.
    /// </summary>
    public bool IsFilterable { get; set; } = true;
    public bool IsMeasure { get; set; }
    public List<BusinessConceptFieldAlias> Aliases { get; set; } = new();
}
