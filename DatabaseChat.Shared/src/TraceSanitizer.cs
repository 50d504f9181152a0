using System.Text.RegularExpressions;

namespace DatabaseChat.Shared;

/// <summary>
/// Scrubs agent trace text for UI display: connection strings, API keys, passwords.
/// </summary>
public static partial class TraceSanitizer
{
    private const string Redacted = "[redacted]";

    /// <summary>
    /// Replaces the active connection string (if present) and redacts common
    /// secret assignment patterns (Password=, pwd=, ApiKey=, api_key=) in trace text.
    /// </summary>
    /// <param name="text">Trace text to sanitize.</param>
    /// <param name="activeConnectionString">
    /// Active connection string; any occurrence in <paramref name="text"/> is redacted, ignoring case.
    /// </param>
    /// <returns>The sanitized text, or an empty string if <paramref name="text"/> is null/empty.</returns>
    public static string Sanitize(string? text, string activeConnectionString)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null becomes an empty string, and an empty string is returned unchanged.
            return text ?? string.Empty;
        }

        var sanitized = text;

        // Replace the active connection string if present
        if (!string.IsNullOrWhiteSpace(activeConnectionString))
        {
            // This runs before the key=value pass. If the regex went first, it would rewrite the
            // password inside the connection string, the exact match would then fail, and the
            // server and user parts would remain visible.
            sanitized = sanitized.Replace(activeConnectionString, Redacted, StringComparison.OrdinalIgnoreCase);
        }

        // Redact Password=... / pwd=... / ApiKey=... / api_key=... value pairs
        sanitized = SecretKeyValueRegex().Replace(sanitized, m => m.Groups["key"].Value + "=" + Redacted);

        return sanitized;
    }

    /// <summary>
    /// The value stops at ';', ',' or whitespace, and the key keeps its original casing. For
    /// example, "Pwd = abc;Server=x" becomes "Pwd=[redacted];Server=x".
    /// </summary>
    [GeneratedRegex(@"(?<key>password|pwd|apikey|api_key)\s*=\s*[^;,\s]+", RegexOptions.IgnoreCase)]
    private static partial Regex SecretKeyValueRegex();
}
