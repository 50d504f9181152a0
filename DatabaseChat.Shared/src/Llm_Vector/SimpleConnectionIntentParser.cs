/*
 * Fills a connection wizard model from free text with five independent regex passes in a fixed
 * order: authentication, server, database, port, then encryption options. Each pass writes only
 * the fields it matches, so fields the text never mentions keep their earlier values.
 */
namespace DatabaseChat.Shared.Llm_Vector;

using DatabaseChat.DataContracts.Models;
using System.Text.RegularExpressions;

public class SimpleConnectionIntentParser : IConnectionIntentParser
{
    public void ParseIntoModel(string input, ConnectionWizardModel model)
    {
        // Null, empty or whitespace input leaves the model untouched.
        if (string.IsNullOrWhiteSpace(input))
            return;

        var text = input.Trim();

        ParseAuth(text, model);
        ParseServer(text, model);
        ParseDatabase(text, model);
        ParsePort(text, model);
        ParseOptions(text, model);
    }

    /// <summary>
    /// The checks run in order and the first match wins, so "integrated security with username sa"
    /// yields WindowsAuth. With no match, AuthMode keeps its value.
    /// </summary>
    private static void ParseAuth(string text, ConnectionWizardModel model)
    {
        if (Regex.IsMatch(text, @"\bwindows auth\b|\bintegrated security\b|\btrusted connection\b", RegexOptions.IgnoreCase))
        {
            model.AuthMode = AuthMode.WindowsAuth;
            return;
        }

        if (Regex.IsMatch(text, @"\bazure ad\b|\bmanaged identity\b|\bentra\b", RegexOptions.IgnoreCase))
        {
            model.AuthMode = AuthMode.AzureAD;
            return;
        }

        // The last alternative needs "user" followed later by "password", as in "user sa password
        // x".
        if (Regex.IsMatch(text, @"\bsql login\b|\busername\b|\buser id\b|\buser\b.*\bpassword\b", RegexOptions.IgnoreCase))
        {
            model.AuthMode = AuthMode.SqlLogin;
        }
    }

    private static void ParseServer(string text, ConnectionWizardModel model)
    {
        // Matches a keyword, an optional is, = or :, then a name of letters, digits, _, -, . or
        // backslash. "server is db01\SQLEXPRESS" gives "db01\SQLEXPRESS", and "Data Source=db01;"
        // stops at the semicolon.
        var match = Regex.Match(
            text,
            @"\b(?:server|host|data source)\b\s*(?:is|=|:)?\s*(?<value>[A-Za-z0-9_\-\.\\]+)",
            RegexOptions.IgnoreCase);

        if (match.Success)
        {
            model.Server = match.Groups["value"].Value;
            return;
        }

        // This fallback runs only when no keyword matched: "on prod-sql" gives "prod-sql".
        match = Regex.Match(
            text,
            @"\bon\s+(?<value>[A-Za-z0-9_\-\.\\]+)",
            RegexOptions.IgnoreCase);

        if (match.Success)
        {
            model.Server = match.Groups["value"].Value;
        }
    }

    private static void ParseDatabase(string text, ConnectionWizardModel model)
    {
        // Same layout as the server pattern but without backslash: "database = Sales" or "db:
        // Sales" gives "Sales".
        var match = Regex.Match(
            text,
            @"\b(?:database|db|initial catalog)\b\s*(?:is|=|:)?\s*(?<value>[A-Za-z0-9_\-\.]+)",
            RegexOptions.IgnoreCase);

        if (match.Success)
        {
            model.Database = match.Groups["value"].Value;
        }
    }

    private static void ParsePort(string text, ConnectionWizardModel model)
    {
        // Takes at most five digits: "port 1433" gives 1433, and "port 123456" gives 12345.
        var match = Regex.Match(
            text,
            @"\bport\s*(?:is|=|:)?\s*(?<value>\d{1,5})",
            RegexOptions.IgnoreCase);

        if (match.Success && int.TryParse(match.Groups["value"].Value, out var port))
        {
            model.Port = port;
        }
    }

    private static void ParseOptions(string text, ConnectionWizardModel model)
    {
        // Order matters here: "do not encrypt" also contains the word encrypt, so this sets
        // Encrypt to true and the last check sets it back to false.
        if (Regex.IsMatch(text, @"\bencrypt\b", RegexOptions.IgnoreCase))
        {
            model.Encrypt = true;
        }

        if (Regex.IsMatch(text, @"\btrust server certificate\b", RegexOptions.IgnoreCase))
        {
            // Nothing in this parser sets it back to false.
            model.TrustServerCertificate = true;
        }

        if (Regex.IsMatch(text, @"\bdo not encrypt\b|\bno encryption\b", RegexOptions.IgnoreCase))
        {
            model.Encrypt = false;
        }
    }
}
