/*
 * Describes one release by version, title, optional date and a list of item strings that starts
 * empty.
 */
namespace DatabaseChat.DataContracts.Models;

public sealed class ProductRelease
{
    public string Version { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public DateTime? Date { get; set; }
    public List<string> Items { get; set; } = [];
}
