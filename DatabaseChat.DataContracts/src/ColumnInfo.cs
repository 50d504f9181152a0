namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// A column of a user's table; ColumnName, DataType and CharacterMaximumLength are filled by the
/// catalog queries.
/// </summary>
public class ColumnInfo
{
    public string SchemaName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public string? CharacterMaximumLength { get; set; }
    public string Semantic { get; set; } = string.Empty;

    /// <summary>A copy of this column with another Semantic; the original is left as it is.</summary>
    public ColumnInfo WithSemantic(string semantic) =>
        new() { SchemaName = SchemaName, ColumnName = ColumnName, DataType = DataType, CharacterMaximumLength = CharacterMaximumLength, Semantic = semantic };
}
