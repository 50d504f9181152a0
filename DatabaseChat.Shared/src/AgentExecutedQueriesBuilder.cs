/*
 * Turns an agent run's tool-call log into one ExecutedQueryView per successful execute_sql call,
 * in step order. Each execute call is paired with the successful validate_sql call whose result
 * carries the same validatedQueryId. That validate call supplies the SQL text and purpose. The
 * execute call's own payload supplies columns, rows, row count, truncation flag and id. The small
 * helpers parse a JSON string afresh on every lookup and return null on malformed JSON or a
 * missing or mistyped property, so bad payloads fall back to placeholders instead of throwing.
 */
using System.Text.Json;
using DatabaseChat.DataContracts.Models;

namespace DatabaseChat.Shared;

public static class AgentExecutedQueriesBuilder
{
    public static IReadOnlyList<ExecutedQueryView> Build(AgentRunResponseDto response)
    {
        ArgumentNullException.ThrowIfNull(response);

        // Flattens calls in step order, then call order within each step, and this order fixes
        // both the output order and the running index.
        var toolCalls =
            response.Steps.SelectMany(s => s.ToolCalls).ToList();

        // Successful validate_sql calls, matched later by validatedQueryId
        var validateCalls = toolCalls
            .Where(c => c.ToolName == "validate_sql" && c.Success && !string.IsNullOrWhiteSpace(c.Content))
            .ToList();

        // execute_sql calls that actually ran
        var executeCalls = toolCalls
            .Where(c => c.ToolName == "execute_sql" && c.Success && !string.IsNullOrWhiteSpace(c.ExternalContent ?? c.Content))
            .ToList();

        var entries = new List<ExecutedQueryView>();
        var index = 0;

        // index counts every execute call, so the fallback name follows position: a third execute
        // call with no purpose anywhere becomes "Query 3".
        foreach (var execCall in executeCalls)
        {
            index++;

            // Find the matching validate_sql call by validatedQueryId in execute arguments
            AgentToolCallResponseDto? validateCall = null;
            // The id is read from the execute call's arguments but compared with the validate
            // call's result Content, not its arguments; if several validate calls share the id,
            // the first one wins.
            var executeValidatedQueryId = TryGetGuid(execCall.ArgumentsJson, "validatedQueryId");
            if (executeValidatedQueryId is not null)
            {
                validateCall = validateCalls.FirstOrDefault(v =>
                    TryGetGuid(v.Content, "validatedQueryId") == executeValidatedQueryId);
            }

            // SQL and purpose come from what the agent submitted to validate_sql; with no matched
            // validate call both stay null and placeholders are used below.
            var sqlText = validateCall is not null
                ? TryGetString(validateCall.ArgumentsJson, "sql")
                : null;

            var purpose = validateCall is not null
                ? TryGetString(validateCall.ArgumentsJson, "purpose")
                : null;

            // Reconstruct the purpose from the validate arguments if present
            var displayPurpose = !string.IsNullOrWhiteSpace(purpose)
                ? purpose
                : TryGetString(execCall.Content, "purpose") is { } ep && !string.IsNullOrWhiteSpace(ep)
                    ? ep
                    : $"Query {index}";

            // Parse execute result for columns and rows
            var columns = new List<string>();
            var rows = new List<Dictionary<string, object?>>();

            // A JsonException here leaves columns and rows empty, but the entry is still added
            // with its other fields.
            try
            {
                // Columns and rows prefer ExternalContent. rowCount, wasTruncated, observationId and
                // the fallback purpose are always read from Content.
                using var doc = JsonDocument.Parse(execCall.ExternalContent ?? execCall.Content);
                var root = doc.RootElement;

                // Column names that are JSON null become empty strings.
                if (root.TryGetProperty("columns", out var colsEl) && colsEl.ValueKind == JsonValueKind.Array)
                    columns = colsEl.EnumerateArray().Select(c => c.GetString() ?? string.Empty).ToList();

                // Every cell is stored as text from JsonElement.ToString, whatever its JSON type.
                if (root.TryGetProperty("rows", out var rowsEl) && rowsEl.ValueKind == JsonValueKind.Array)
                    rows = rowsEl.EnumerateArray()
                        .Select(row => row.EnumerateObject()
                            .ToDictionary(p => p.Name, p => (object?)p.Value.ToString()))
                        .ToList();
            }
            catch (JsonException) { /* leave empty */ }

            // Without a parsable observationId a new Guid is generated, so that entry's QueryId
            // differs on every Build call.
            var observationId = TryGetGuid(execCall.Content, "observationId") ?? Guid.NewGuid();

            // RowCount prefers the reported rowCount and falls back to the parsed row count;
            // IsTruncated is true only for a JSON true; ValidationStatus is "Valid" only when a
            // validate call was matched.
            entries.Add(new ExecutedQueryView(
                QueryId: observationId,
                Purpose: displayPurpose,
                Sql: sqlText ?? "(SQL not available)",
                Columns: columns,
                Rows: rows,
                RowCount: TryGetInt(execCall.Content, "rowCount") ?? rows.Count,
                IsTruncated: TryGetBool(execCall.Content, "wasTruncated") == true,
                DurationMs: execCall.DurationMs,
                ValidationStatus: validateCall is not null ? "Valid" : "Unknown"));
        }

        return entries;
    }

    /// <summary>
    /// Each helper looks only at a root-level property and returns null when the text is not valid
    /// JSON or the property is absent or of another kind.
    /// </summary>
    private static bool? TryGetBool(string json, string propertyName)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(propertyName, out var prop)
                ? prop.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                }
                : (bool?)null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only JSON numbers count, so a value of "5" written as a string yields null.
    /// </summary>
    private static int? TryGetInt(string json, string propertyName)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Number
                ? prop.GetInt32()
                : (int?)null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The property must be a JSON string that Guid.TryParse accepts.
    /// </summary>
    private static Guid? TryGetGuid(string json, string propertyName)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(propertyName, out var prop) &&
                   prop.ValueKind == JsonValueKind.String &&
                   Guid.TryParse(prop.GetString(), out var parsed)
                ? parsed
                : null;
        }
        catch (JsonException) { return null; }
    }

    private static string? TryGetString(string json, string propertyName)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(propertyName, out var prop) &&
                   prop.ValueKind == JsonValueKind.String
                ? prop.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }
}
