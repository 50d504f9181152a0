namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// The GetTableAndColumns request: profile ids with the role and connection string of each, by
/// position.
/// </summary>
public class TableAndColumns
{
    public List<int>? Ints { get; set; }
    public List<string>? Roles { get; set; }
    public List<string>? ConnectionString { get; set; }
}
