/*
 * Runs fixed arithmetic over query observations kept in a per-run workspace: compare, percentage
 * change, rank, trend, outlier and correlation. ExecuteAsync deserializes the arguments and
 * resolves each observation id using the current run id. It then picks a static analysis method by
 * operation name, stores the result as an artifact linked to the source observations, and returns
 * that result with the artifact id. Each analysis reduces rows through GroupTotals, which sums one
 * metric column per distinct groupBy value, with ToDecimal converting cell values. Argument
 * problems found inside an analysis are thrown as AnalysisArgumentException and returned as failed
 * results.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using DatabaseChatAgent.Core.Tools;
using DatabaseChatAgent.DatabaseChatTools.RunContext;
using DatabaseChatAgent.DatabaseChatTools.Workspace;

namespace DatabaseChatAgent.DatabaseChatTools.Tools;

public sealed class AnalyzeResultsTool : IAgentTool
{
    /// <summary>
    /// Supplies AgentRunId, which is passed both when looking up observations and when storing the
    /// new artifact.
    /// </summary>
    private readonly IAgentRunContext _runContext;
    private readonly IAgentAnalysisWorkspace _workspace;

    public AnalyzeResultsTool(IAgentRunContext runContext, IAgentAnalysisWorkspace workspace)
    {
        _runContext = runContext;
        _workspace = workspace;
    }

    public string Name => "analyze_results";

    /// <summary>
    /// The model reads this text. Its account of single-observation percentageChange (first group
    /// in result order is 'from') matches PercentageChange, so the text must change if that
    /// behaviour changes.
    /// </summary>
    public string Description =>
        "Performs deterministic comparison/ranking/percentage-change/trend/outlier/correlation arithmetic over one or more observationIds returned by execute_sql. " +
        "Always use this tool for any comparison or percentage change instead of computing it yourself in prose - your arithmetic will not be trusted and may be wrong. " +
        "Exception: if the query behind an observationId already returns the final ranked rows or a computed percentage-of-total column directly (e.g. it already has ORDER BY + LIMIT/TOP for the requested ranking, or a share/percentage column computed in SQL), those values are already trustworthy database arithmetic - read them directly in your answer; calling this tool again to re-derive the same numbers from that same observation is unnecessary. " +
        "'metric' is the numeric column to analyze; 'groupBy' (required for rank/outlier/correlate) is a column to aggregate by, e.g. a region, product, or year column. " +
        "compare/percentageChange normally take 2 observationIds (one per period/group being compared) with 'groupBy' optional; if a single query already grouped every period/category into its own row (e.g. GROUP BY year), pass just that one observationId with 'groupBy' set to that column instead of running a separate query per row - compare returns each row's own total, and percentageChange requires the observation to contain exactly 2 distinct groupBy values, treating whichever appears first in the result set as 'from' and the other as 'to', and returns both the dollar difference and the percentage change together. " +
        "'metric2' is required only for correlate.";

    /// <summary>
    /// The operation enum must stay in step with the switch labels in ExecuteAsync, which match
    /// exactly and case-sensitively.
    /// </summary>
    public string InputSchema => """
    {"type":"object","properties":{
    "observationIds":{"type":"array","items":{"type":"string"}},
    "operation":{"type":"string","enum":["compare","rank","percentageChange","trend","outlier","correlate"]},
    "metric":{"type":"string"},
    "metric2":{"type":"string"},
    "groupBy":{"type":"string"}
    },"required":["observationIds","operation","metric"],"additionalProperties":false}
    """;

    public Task<AgentToolExecutionResult> ExecuteAsync(string argumentsJson, CancellationToken cancellationToken)
    {
        var args = JsonSerializer.Deserialize<Args>(argumentsJson, ToolJsonOptions.CaseInsensitive);
        // Only the fields every operation needs are checked here; Metric2 and GroupBy are checked
        // by the operations that need them.
        if (args is null || args.ObservationIds is not { Length: > 0 } || string.IsNullOrWhiteSpace(args.Operation) || string.IsNullOrWhiteSpace(args.Metric))
        {
            return Task.FromResult(AgentToolExecutionResult.Fail("'observationIds', 'operation', and 'metric' are required."));
        }

        var observations = new List<QueryObservation>();
        // The order of ids is kept because it matters later: Trend uses the first and last
        // observations, and Compare and PercentageChange treat index 0 as A or 'from'. The whole
        // call fails on the first id that doesn't parse or isn't found.
        foreach (var idText in args.ObservationIds)
        {
            if (!Guid.TryParse(idText, out var observationId) ||
                !_workspace.TryGetObservation(observationId, _runContext.AgentRunId, out var observation))
            {
                return Task.FromResult(AgentToolExecutionResult.Fail(
                    $"'{idText}' is not a known observationId. Call execute_sql first and use the observationId it returns."));
            }

            observations.Add(observation);
        }

        try
        {
            // Any other name maps to (null, null), which the next check turns into a failure. Ids
            // are validated before this point, so an unknown operation is reported only after
            // every id has resolved.
            var (resultJson, summary) = args.Operation switch
            {
                "compare" => Compare(observations, args.Metric, args.GroupBy),
                "percentageChange" => PercentageChange(observations, args.Metric, args.GroupBy),
                "rank" => Rank(observations, args.Metric, args.GroupBy),
                "trend" => Trend(observations, args.Metric),
                "outlier" => Outlier(observations, args.Metric, args.GroupBy),
                "correlate" => Correlate(observations, args.Metric, args.Metric2, args.GroupBy),
                _ => (null, null)
            };

            if (resultJson is null)
            {
                return Task.FromResult(AgentToolExecutionResult.Fail($"Unknown operation '{args.Operation}'."));
            }

            // An artifact is stored only on success; it records the operation, the input
            // observation ids in order, the result JSON and the summary.
            var artifact = _workspace.AddArtifact(_runContext.AgentRunId, args.Operation, observations.Select(o => o.ObservationId).ToList(), resultJson, summary);
            // resultJson is parsed back into a JsonElement so the result is nested as JSON rather
            // than embedded as an escaped string.
            return Task.FromResult(AgentToolExecutionResult.Ok(JsonSerializer.Serialize(new
            {
                artifactId = artifact.ArtifactId,
                operation = args.Operation,
                result = JsonSerializer.Deserialize<JsonElement>(resultJson),
                resultColumns = summary
            })));
        }
        catch (AnalysisArgumentException ex)
        {
            // Only argument errors raised by the analyses are caught here; their messages are
            // worded for the model to act on.
            return Task.FromResult(AgentToolExecutionResult.Fail(ex.Message));
        }
    }

    /// <summary>
    /// Operation and Metric can still be null after deserialization despite their types, which is
    /// why ExecuteAsync checks them.
    /// </summary>
    private sealed record Args(string[] ObservationIds, string Operation, string Metric, string? Metric2, string? GroupBy);

    private sealed class AnalysisArgumentException : Exception
    {
        public AnalysisArgumentException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Has three modes. Two observations with groupBy give a B−A delta for each group present in
    /// both. One observation with groupBy gives each group's own total. Every other case, including
    /// two observations without groupBy or three with it, gives one grand total per observation
    /// with its Purpose.
    /// </summary>
    private static (string? ResultJson, string Summary) Compare(List<QueryObservation> observations, string metric, string? groupBy)
    {
        if (observations.Count == 2 && groupBy is not null)
        {
            var deltas = ComputeGroupDeltas(observations[0], observations[1], metric, groupBy);
            var result = deltas.Select(d => new
            {
                group = d.Group,
                observationA = d.ValueA,
                observationB = d.ValueB,
                delta = d.ValueB - d.ValueA
            }).ToList();

            return (JsonSerializer.Serialize(result), $"Compared {result.Count} group(s) across 2 observations.");
        }

        if (observations.Count == 1 && groupBy is not null)
        {
            var groups = GroupTotals(observations[0], metric, groupBy).ToList();
            var result = groups.Select(g => new
            {
                group = g.Group,
                value = g.Value
            }).ToList();

            return (JsonSerializer.Serialize(result), $"Compared {result.Count} group(s) within 1 observation.");
        }

        // GrandTotal sums every group, so passing groupBy here gives the same total as an
        // ungrouped sum.
        var totals = observations.Select(o => new
        {
            observationId = o.ObservationId,
            purpose = o.Purpose,
            total = GrandTotal(o, metric, groupBy)
        }).ToList();

        return (JsonSerializer.Serialize(totals), $"Compared totals across {observations.Count} observation(s).");
    }

    /// <summary>
    /// If the first value is 0, percentChange is null, because decimal division by zero would
    /// throw. Otherwise the result is rounded to 2 places.
    /// </summary>
    private static (string? ResultJson, string Summary) PercentageChange(List<QueryObservation> observations, string metric, string? groupBy)
    {
        if (observations.Count == 1)
        {
            if (groupBy is null)
            {
                throw new AnalysisArgumentException("percentageChange with a single observationId requires 'groupBy' to identify the two rows/periods being compared.");
            }

            var groups = GroupTotals(observations[0], metric, groupBy).ToList();
            if (groups.Count != 2)
            {
                throw new AnalysisArgumentException(
                    $"percentageChange with a single observationId and groupBy requires exactly 2 distinct " +
                    $"'{groupBy}' values in that observation to compare - found {groups.Count}. Use 'compare' " +
                    $"or 'rank' for more than 2 groups, or pass 2 observationIds instead.");
            }

            // LINQ GroupBy keeps the order in which keys first appear, so the query's row order
            // decides which group is 'from'. Example: 2023=200 then 2024=250 gives delta 50 and
            // percentChange 25.00.
            var first = groups[0];
            var second = groups[1];
            decimal? singlePercentChange = first.Value == 0 ? null : Math.Round((second.Value - first.Value) / first.Value * 100m, 2);
            return (JsonSerializer.Serialize(new[]
            {
                new
                {
                    from = first.Group,
                    to = second.Group,
                    fromValue = first.Value,
                    toValue = second.Value,
                    delta = second.Value - first.Value,
                    percentChange = singlePercentChange
                }
            }), $"Computed percentage change from {first.Group} to {second.Group}.");
        }

        // With two observations and no groupBy, ComputeGroupDeltas returns a single "total" row.
        // Example: A=80, B=100 gives delta 20 and percentChange 25.00.
        if (observations.Count != 2)
        {
            throw new AnalysisArgumentException("percentageChange requires exactly 2 observationIds, or 1 observationId with 'groupBy' identifying exactly 2 rows to compare.");
        }

        var deltas = ComputeGroupDeltas(observations[0], observations[1], metric, groupBy);
        var result = deltas.Select(d => new
        {
            group = d.Group,
            fromValue = d.ValueA,
            toValue = d.ValueB,
            delta = d.ValueB - d.ValueA,
            percentChange = d.ValueA == 0 ? (decimal?)null : Math.Round((d.ValueB - d.ValueA) / d.ValueA * 100m, 2)
        }).ToList();

        return (JsonSerializer.Serialize(result), $"Computed percentage change across {result.Count} group(s).");
    }

    /// <summary>
    /// With groupBy, each group's value is summed across all observations, so the same region in
    /// two observations becomes one item. Without groupBy, each observation is one item labelled by
    /// its Purpose. Ranks run 1..n with no shared rank: OrderByDescending is stable, so tied values
    /// keep their earlier relative order.
    /// </summary>
    private static (string? ResultJson, string Summary) Rank(List<QueryObservation> observations, string metric, string? groupBy)
    {
        List<(string Group, decimal Value)> rows;
        if (groupBy is not null)
        {
            var totals = new Dictionary<string, decimal>();
            foreach (var observation in observations)
            {
                foreach (var group in GroupTotals(observation, metric, groupBy))
                {
                    // GetValueOrDefault supplies 0 the first time a group is seen.
                    totals[group.Group] = totals.GetValueOrDefault(group.Group) + group.Value;
                }
            }

            rows = totals.Select(kv => (kv.Key, kv.Value)).ToList();
        }
        else
        {
            // Purpose is only a label, so two observations with the same Purpose appear as two
            // items with the same name.
            rows = observations.Select(o => (o.Purpose, GrandTotal(o, metric, null))).ToList();
        }

        var ranked = rows.OrderByDescending(r => r.Value).ToList().Select((r, i) => new
        {
            rank = i + 1,
            item = r.Group,
            value = r.Value
        }).ToList();

        return (JsonSerializer.Serialize(ranked), $"Ranked {ranked.Count} item(s) by {metric}.");
    }

    /// <summary>
    /// Direction and change percentage compare only the first and last totals; the values in
    /// between are reported but ignored. Example: [100, 40, 120] gives "increasing" and 20.00.
    /// </summary>
    private static (string? ResultJson, string Summary) Trend(List<QueryObservation> observations, string metric)
    {
        if (observations.Count < 2)
        {
            throw new AnalysisArgumentException("trend requires at least 2 observationIds, in the order they should be compared.");
        }

        var values = observations.Select(o => GrandTotal(o, metric, null)).ToList();
        var direction = values[^1] > values[0] ? "increasing" : values[^1] < values[0] ? "decreasing" : "flat";
        // Null when the first total is 0, because decimal division by zero would throw.
        decimal? changePercentage = values[0] == 0 ? null : Math.Round((values[^1] - values[0]) / values[0] * 100m, 2);

        return (JsonSerializer.Serialize(new
        {
            values,
            direction,
            overallChangePercentage = changePercentage
        }), $"Trend across {values.Count} observations is {direction}.");
    }

    /// <summary>
    /// Uses the sample standard deviation (n−1). With that, the largest possible |z| is (n−1)/√n,
    /// so no group can be flagged with 5 or fewer groups; at least 6 are needed. Example: with n=5
    /// the bound is 4/√5 ≈ 1.79.
    /// </summary>
    private static (string? ResultJson, string Summary) Outlier(List<QueryObservation> observations, string metric, string? groupBy)
    {
        if (groupBy is null)
        {
            throw new AnalysisArgumentException("outlier requires 'groupBy'.");
        }

        if (observations.Count != 1)
        {
            throw new AnalysisArgumentException("outlier operates on exactly 1 observationId.");
        }

        var groups = GroupTotals(observations[0], metric, groupBy).ToList();
        // Values are converted to double for Math.Sqrt and Math.Pow.
        var values = groups.Select(g => (double)g.Value).ToList();
        var mean = values.Count == 0 ? 0 : values.Average();
        var stdev = values.Count < 2 ? 0 : Math.Sqrt(values.Sum(v => Math.Pow(v - mean, 2)) / (values.Count - 1));

        var rows = groups.Select(g =>
        {
            // stdev is 0 with fewer than 2 groups or when all values are equal, so every z is 0
            // and nothing is flagged.
            var z = stdev == 0 ? 0 : ((double)g.Value - mean) / stdev;
            return new
            {
                group = g.Group,
                value = g.Value,
                zScore = Math.Round(z, 2),
                isOutlier = Math.Abs(z) > 2
            };
        }).ToList();

        var outlierCount = rows.Count(r => r.isOutlier);
        return (JsonSerializer.Serialize(rows), $"{outlierCount} of {rows.Count} group(s) flagged as outliers (|z| > 2).");
    }

    private static (string? ResultJson, string Summary) Correlate(List<QueryObservation> observations, string metric, string? metric2, string? groupBy)
    {
        if (string.IsNullOrWhiteSpace(metric2))
        {
            throw new AnalysisArgumentException("correlate requires 'metric2'.");
        }

        if (groupBy is null)
        {
            throw new AnalysisArgumentException("correlate requires 'groupBy'.");
        }

        if (observations.Count != 1)
        {
            throw new AnalysisArgumentException("correlate operates on exactly 1 observationId.");
        }

        // Both dictionaries come from the same rows and the same grouping, so they have the same
        // keys and the intersection keeps every group. GroupBy keys are distinct, so ToDictionary
        // sees no duplicate keys.
        var xsByGroup = GroupTotals(observations[0], metric, groupBy).ToDictionary(g => g.Group, g => g.Value);
        var ysByGroup = GroupTotals(observations[0], metric2, groupBy).ToDictionary(g => g.Group, g => g.Value);
        var commonGroups = xsByGroup.Keys.Intersect(ysByGroup.Keys).ToList();

        var xs = commonGroups.Select(g => (double)xsByGroup[g]).ToList();
        var ys = commonGroups.Select(g => (double)ysByGroup[g]).ToList();
        // Null when there are fewer than 2 groups or either metric is constant across groups; the
        // summary then reports too few matching groups.
        var r = PearsonCorrelation(xs, ys);

        return (JsonSerializer.Serialize(new
        {
            groupCount = commonGroups.Count,
            pearsonCorrelation = r is null ? null : (double?)Math.Round(r.Value, 3)
        }), r is null
            ? "Not enough matching groups to compute a correlation."
            : $"Pearson correlation between {metric} and {metric2} across {commonGroups.Count} group(s): {Math.Round(r.Value, 3)}.");
    }

    /// <summary>
    /// Computes Pearson's r as the sum of co-deviations divided by the product of the root sums of
    /// squared deviations. Example: xs [1,2,3] and ys [2,4,6] give 2/(√2·√8) = 1. Returns null for
    /// fewer than 2 points, unequal lengths or zero variance.
    /// </summary>
    private static double? PearsonCorrelation(List<double> xs, List<double> ys)
    {
        if (xs.Count < 2 || xs.Count != ys.Count)
        {
            return null;
        }

        var xMean = xs.Average();
        var yMean = ys.Average();
        var numerator = xs.Zip(ys, (x, y) => (x - xMean) * (y - yMean)).Sum();
        var denominator = Math.Sqrt(xs.Sum(x => Math.Pow(x - xMean, 2))) * Math.Sqrt(ys.Sum(y => Math.Pow(y - yMean, 2)));
        return denominator == 0 ? null : numerator / denominator;
    }

    /// <summary>
    /// ValueA comes from the first observation and ValueB from the second.
    /// </summary>
    private sealed record GroupDelta(string Group, decimal ValueA, decimal ValueB);

    /// <summary>
    /// Without groupBy the result is one "total" row. With groupBy, only groups present in both
    /// observations are kept, sorted ordinally so the output order doesn't depend on the query's
    /// row order. Example: "B" sorts before "a".
    /// </summary>
    private static List<GroupDelta> ComputeGroupDeltas(QueryObservation a, QueryObservation b, string metric, string? groupBy)
    {
        if (groupBy is null)
        {
            var totalA = GrandTotal(a, metric, null);
            var totalB = GrandTotal(b, metric, null);
            return new List<GroupDelta> { new("total", totalA, totalB) };
        }

        var totalsA = GroupTotals(a, metric, groupBy).ToDictionary(g => g.Group, g => g.Value);
        var totalsB = GroupTotals(b, metric, groupBy).ToDictionary(g => g.Group, g => g.Value);
        var commonGroups = totalsA.Keys.Intersect(totalsB.Keys).OrderBy(k => k, StringComparer.Ordinal);

        return commonGroups.Select(group => new GroupDelta(group, totalsA[group], totalsB[group])).ToList();
    }

    /// <summary>
    /// With a groupBy, the group sums add back up to the ungrouped total, so the result is the same
    /// either way.
    /// </summary>
    private static decimal GrandTotal(QueryObservation observation, string metric, string? groupBy)
    {
        return GroupTotals(observation, metric, groupBy).Sum(g => g.Value);
    }

    /// <summary>
    /// A row without the metric column, or with a null in it, adds 0 through GetValueOrDefault and
    /// ToDecimal. Results are produced lazily, so each caller that enumerates it re-scans the data.
    /// </summary>
    private static IEnumerable<(string Group, decimal Value)> GroupTotals(QueryObservation observation, string metric, string? groupBy)
    {
        if (groupBy is null)
        {
            // With no groupBy the whole observation collapses to one "total" row, which
            // GrandTotal then sums again unchanged.
            yield return ("total", observation.Data.Sum(row => ToDecimal(row.GetValueOrDefault(metric))));
            yield break;
        }

        // Groups are keyed by display text, so cells of different types with the same text merge.
        // Example: int 2024 and string "2024" form one group. Missing or null cells fall into
        // "(null)".
        foreach (var group in observation.Data.GroupBy(row => ToDisplayString(row.GetValueOrDefault(groupBy))))
        {
            yield return (group.Key, group.Sum(row => ToDecimal(row.GetValueOrDefault(metric))));
        }
    }

    /// <summary>
    /// Values that can't be read as numbers count as 0 rather than failing. A JsonElement that
    /// isn't numeric falls through to ToString, so a JSON string such as "12.5" still parses.
    /// decimal.TryParse here uses the current culture.
    /// </summary>
    private static decimal ToDecimal(object? value) => value switch
    {
        null => 0m,
        decimal d => d,
        double d => (decimal)d,
        float f => (decimal)f,
        int i => i,
        long l => l,
        JsonElement e when e.TryGetDecimal(out var d) => d,
        _ => decimal.TryParse(value.ToString(), out var parsed) ? parsed : 0m
    };

    /// <summary>
    /// The "(null)" label also merges with any cell whose actual text is "(null)".
    /// </summary>
    private static string ToDisplayString(object? value) => value?.ToString() ?? "(null)";
}
