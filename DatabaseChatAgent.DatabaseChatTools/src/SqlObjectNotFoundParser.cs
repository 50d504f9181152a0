using System.Text.RegularExpressions;

namespace DatabaseChatAgent.DatabaseChatTools;

/// <summary>
/// Parses database error messages to extract missing table or column names.
/// </summary>
internal static partial class SqlObjectNotFoundParser
{
    /// <summary>
    /// Only the first "Invalid object name" match is used; returns null when the message has no
    /// such text.
    /// </summary>
    public static string? ParseMissingTableName(string message)
    {
        var matches = SqlServerTableNotFoundRegex().Matches(message);
        if (matches.Count > 0)
            return matches[0].Groups[1].Value.Trim();
        return null;
    }

    public static string? ParseMissingColumnName(string message)
    {
        // Patterns are tried in array order and the first match wins, so moving an entry changes
        // which name is reported.
        foreach (var re in ColumnPatterns)
        {
            var m = re.Match(message);
            // Every pattern captures one group, so a successful match always has at least two
            // groups.
            if (m.Success && m.Groups.Count >= 2)
                return m.Groups[1].Value.Trim();
        }
        return null;
    }

    // SQL Server: "Invalid object name 'X'"
    [GeneratedRegex(@"Invalid object name\s+'([^']+)'", RegexOptions.IgnoreCase)]
    private static partial Regex SqlServerTableNotFoundRegex();

    // SQLite: "no such column: X"
    [GeneratedRegex(@"no such column:\s*(\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex NoSuchColumnRegex();

    // SQLite: "no such table: X"
    [GeneratedRegex(@"no such table:\s*(\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex NoSuchTableRegex();

    /// <summary>
    /// This pattern and the next capture any quoted object name, not only columns.
    /// </summary>
    [GeneratedRegex(@"[Oo]bject\s+'([^']+)'\s+does not exist", RegexOptions.IgnoreCase)]
    private static partial Regex ObjectDoesNotExistRegex();

    [GeneratedRegex(@"invalid identifier\s+'([^']+)'", RegexOptions.IgnoreCase)]
    private static partial Regex InvalidIdentifierRegex();

    /// <summary>
    /// Kept after the generated regex methods so their instances exist when this array is built.
    /// </summary>
    private static readonly Regex[] ColumnPatterns =
    [
        // SQL Server: "Invalid column name 'X'"
        new(@"Invalid column name\s+'([^']+)'", RegexOptions.IgnoreCase),
        new(@"""([^""]+)"".*is not a valid column", RegexOptions.IgnoreCase),
        // SQLite: "no such column: X" / "no such table: X"
        NoSuchColumnRegex(),
        NoSuchTableRegex(),
        ObjectDoesNotExistRegex(),
        InvalidIdentifierRegex(),
    ];
}
