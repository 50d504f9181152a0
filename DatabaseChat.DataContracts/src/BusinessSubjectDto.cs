/*
 * Describes one database table in business terms, located by package, schema and table name.
 */
namespace DatabaseChat.DataContracts.Models;

public class BusinessSubjectDto
{
    public string PackageName { get; set; }
    public string SchemaName { get; set; }
    public string TableName { get; set; }
    public string BusinessSubject { get; set; }
    public string Description { get; set; }
    public string Category { get; set; }
    /// <summary>
    /// Starts empty rather than null, so synonyms can be added directly.
    /// </summary>
    public List<string> Synonyms { get; set; } = new();
    public string Confidence { get; set; }
    public string FriendlyTableName { get; set; } = string.Empty;
}
