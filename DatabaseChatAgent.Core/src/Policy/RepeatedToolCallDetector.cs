using System.Text.Json;
using System.Text.Json.Nodes;

namespace DatabaseChatAgent.Core.Policy;

/// <summary>
/// Tracks how many times the same (tool, normalized arguments) pair has been called.
/// Normalization re-serializes JSON with sorted keys so semantically identical calls
/// that differ only in whitespace or key order count toward the same bucket.
/// </summary>
internal sealed class RepeatedToolCallDetector
{
    private readonly int _threshold;
    private readonly Dictionary<string, int> _counts;

    public RepeatedToolCallDetector(int threshold)
    {
        _threshold = threshold;
        _counts = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    /// <summary>Records one call and returns <see langword="true"/> if this call exceeds the threshold.</summary>
    public bool RecordAndCheckExceeded(string toolName, string argumentsJson)
    {
        // Key order is ignored, e.g. {"b":1,"a":2} and {"a":2,"b":1} both give name:{"a":2,"b":1}.
        var key = $"{toolName}:{Normalize(argumentsJson)}";
        // Counts are never reset, so repeats add up across the detector's whole lifetime.
        var count = _counts.GetValueOrDefault(key) + 1;
        _counts[key] = count;

        // count > threshold means the (threshold+1)-th identical call → block it
        return count > _threshold;
    }

    private static string Normalize(string json)
    {
        try
        {
            // Invalid JSON throws and the JSON literal null gives no node; both fall back to
            // trimmed raw text, so key order matters there.
            var node = JsonNode.Parse(json);
            var canonical = Canonicalize(node);
            return canonical?.ToJsonString() ?? json.Trim();
        }
        catch (JsonException)
        {
            return json.Trim();
        }
    }

    private static JsonNode? Canonicalize(JsonNode? node) => node switch
    {
        JsonObject obj => CanonicalizeObject(obj),
        JsonArray arr  => CanonicalizeArray(arr),
        JsonValue val  => val.DeepClone(),
        _              => null,
    };

    private static JsonObject CanonicalizeObject(JsonObject obj)
    {
        var result = new JsonObject();
        foreach (var key in obj.Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal))
            result[key] = Canonicalize(obj[key]);
        return result;
    }

    private static JsonArray CanonicalizeArray(JsonArray arr)
    {
        var result = new JsonArray();
        // Array order is kept; only object keys are sorted.
        foreach (var item in arr)
            result.Add(Canonicalize(item));
        return result;
    }
}
