/*
 * Turns an agent run response into a view model that clients can render directly. Each step's
 * model text, each tool call's arguments and display content, and each run error go through
 * TraceSanitizer with the active connection string. Successful tool calls get a few extra fields
 * read from their JSON content, depending on the tool name. A separate pass scans the whole run
 * and adds warnings about repeated identical calls and budgets that are nearly used up.
 */
using System.Text.Json;

namespace DatabaseChat.Shared;

/// <summary>
/// Converts raw <see cref="AgentRunResponseDto"/> trace data into client-neutral view models,
/// so clients share identical sanitization, result-shape interpretation, and
/// efficiency-warning logic instead of each reimplementing it.
/// </summary>
/// <remarks>
/// Display content, arguments, model text and errors pass through <see cref="TraceSanitizer"/>.
/// </remarks>
public static class AgentTraceRenderer
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // Backend tools return standard camelCase payloads; be tolerant of either casing anyway.
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// A null response throws at once. The output keeps the step and tool-call order of the
    /// response, and the run totals and termination data are copied unchanged.
    /// </summary>
    public static AgentTraceViewModel BuildViewModel(AgentRunResponseDto response, string? activeConnectionString)
    {
        ArgumentNullException.ThrowIfNull(response);

        var steps = response.Steps
            .Select(step => new AgentTraceStepViewModel(
                step.StepNumber,
                TraceSanitizer.Sanitize(step.ModelResponseText, activeConnectionString),
                step.ToolCalls.Select(call => BuildToolCallViewModel(call, activeConnectionString)).ToList()))
            .ToList();

        var errors = response.Errors
            .Select(e => TraceSanitizer.Sanitize(e, activeConnectionString))
            .ToList();

        var warnings = BuildEfficiencyWarnings(response);

        return new AgentTraceViewModel(
            response.AgentRunId,
            response.DurationMs,
            response.ModelCallCount,
            response.ToolCallCount,
            response.TerminationReason,
            response.Success,
            errors,
            steps,
            warnings);
    }

    private static AgentTraceToolCallViewModel BuildToolCallViewModel(
        AgentToolCallResponseDto call,
        string? activeConnectionString)
    {
        // Failed calls show the error message with an "ERROR: " prefix instead of their content,
        // so both cases are sanitized the same way.
        var displayContent = TraceSanitizer.Sanitize(
            call.Success ? call.Content : $"ERROR: {call.ErrorMessage}",
            activeConnectionString);

        var argumentsJson = TraceSanitizer.Sanitize(call.ArgumentsJson, activeConnectionString);

        // These stay null unless a matching tool name and a readable property supply a value, so
        // clients can treat null as "not applicable or unknown".
        bool? validationValid = null;
        int? resultRowCount = null;
        bool? resultTruncated = null;
        Guid? observationId = null;
        string? purpose = null;
        Guid? artifactId = null;
        string? analysisSummary = null;

        // Only successful calls with non-blank content are inspected. Tool names are compared
        // exactly, with case, against the three known names.
        if (call.Success && !string.IsNullOrWhiteSpace(call.Content))
        {
            // Content is JSON; tolerate unparseable content gracefully rather than
            // failing the whole trace view for one call.
            if (call.ToolName == "validate_sql")
            {
                validationValid = TryGetBool(call.Content, "isValid");
            }

            if (call.ToolName == "execute_sql")
            {
                resultRowCount = TryGetInt(call.Content, "rowCount");
                resultTruncated = TryGetBool(call.Content, "wasTruncated");
                observationId = TryGetGuid(call.Content, "observationId");
                purpose = TryGetString(call.Content, "purpose");
            }

            if (call.ToolName == "analyze_results")
            {
                artifactId = TryGetGuid(call.Content, "artifactId");
                // The summary is taken from the "resultColumns" string property of the analysis
                // content.
                analysisSummary = TryGetString(call.Content, "resultColumns");
            }
        }

        return new AgentTraceToolCallViewModel(
            call.ToolName,
            argumentsJson,
            call.Success,
            call.DurationMs,
            displayContent,
            validationValid,
            resultRowCount,
            resultTruncated,
            observationId,
            purpose,
            artifactId,
            analysisSummary);
    }

    /// <summary>
    /// Returns true or false only for a JSON boolean. A missing property leaves value at its
    /// default, whose kind is Undefined, so it yields null, as does a string such as "true".
    /// Content that fails to parse as JSON also gives null.
    /// </summary>
    private static bool? TryGetBool(string json, string propertyName)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.True
                ? true
                : value.ValueKind == JsonValueKind.False ? false : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only a JSON number counts, so a quoted "5" yields null rather than 5.
    /// </summary>
    private static int? TryGetInt(string json, string propertyName)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Number
                ? value.GetInt32()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static Guid? TryGetGuid(string json, string propertyName)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The property must be a JSON string that Guid.TryParse accepts, otherwise the result
            // is null.
            return doc.RootElement.TryGetProperty(propertyName, out var value)
                && value.ValueKind == JsonValueKind.String
                && Guid.TryParse(value.GetString(), out var parsed)
                    ? parsed
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? TryGetString(string json, string propertyName)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static List<string> BuildEfficiencyWarnings(AgentRunResponseDto response)
    {
        var warnings = new List<string>();

        // Identical tool invocations executed multiple times in one run is a common sign of a stuck loop.
        var allCalls = response.Steps.SelectMany(s => s.ToolCalls).ToList();
        // Calls are grouped by tool name plus the exact argument text, so arguments that differ
        // only in spacing count as different. Distinct makes sure each tool name is warned about
        // once, even if it has several repeated argument sets.
        var duplicateNames = allCalls
            .GroupBy(c => (c.ToolName, c.ArgumentsJson))
            .Where(g => g.Count() > 1)
            .Select(g => g.Key.ToolName)
            .Distinct()
            .ToList();

        foreach (var name in duplicateNames)
        {
            warnings.Add($"'{name}' was called more than once with identical arguments.");
        }

        // The threshold is 80 percent. For example, with MaxSteps 10 the warning appears once 8
        // steps are used. A limit of zero or less turns the check off.
        if (response.MaxSteps > 0 && response.Steps.Count >= response.MaxSteps * 0.8)
        {
            warnings.Add($"Used {response.Steps.Count} of {response.MaxSteps} allowed steps.");
        }

        // Uses the response's own ToolCallCount rather than counting the calls in the steps, with
        // the same 80 percent rule: 16 of 20 calls triggers it.
        if (response.MaxToolCalls > 0 && response.ToolCallCount >= response.MaxToolCalls * 0.8)
        {
            warnings.Add($"Used {response.ToolCallCount} of {response.MaxToolCalls} allowed tool calls.");
        }

        return warnings;
    }
}
