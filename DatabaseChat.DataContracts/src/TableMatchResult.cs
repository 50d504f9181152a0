/*
 * Holds the table names matched for a question and the question's corrected text.
 */
namespace DatabaseChat.DataContracts.Models;

public class TableMatchResult
{
    public List<string> TableNames { get; set; } = new();
    public string CorrectedQuestion { get; set; } = string.Empty;
}
