/*
 * Turns an agent run response into the text shown on the answer tab. A successful run prefers the
 * model's final answer, then a row-count summary built from the executed queries with the last SQL
 * appended, then a fixed notice. A failed run maps its termination reason to a user-facing
 * message.
 */
namespace DatabaseChat.Shared;

public static class AgentTerminationMessages
{
    public static string ToAnswerTabMessage(
        AgentRunResponseDto response,
        IReadOnlyList<ExecutedQueryView>? executedQueries = null)
    {
        // Only the response is required; a null or empty query list just skips the synthesized
        // summary.
        ArgumentNullException.ThrowIfNull(response);

        if (response.Success)
        {
            // First priority: give the real model-authored answer if one was produced.
            if (!string.IsNullOrWhiteSpace(response.FinalResult))
            {
                return response.FinalResult!;
            }

            // Second priority: if the agent ran a query successfully but the final
            // answer is empty, synthesize a per-request answer from the executed queries.
            if (executedQueries is not null && executedQueries.Count > 0)
            {
                // Row counts are summed across all executed queries, so queries returning 3 and 4
                // rows report "7 row(s)"; totals of 0 and 1 get their own wording.
                var totalRows = executedQueries.Sum(q => q.RowCount);
                var summary = totalRows switch
                {
                    0 => "Your query ran successfully and returned no rows.",
                    1 => "Your query ran successfully and returned 1 row. See the SQL Results tab.",
                    _ => $"Your query ran successfully and returned {totalRows} row(s). See the SQL Results tab.",
                };

                // Only the last executed query's SQL is shown, read by index from the end; the
                // list is known to be non-empty at this point.
                var lastSql = executedQueries[^1].Sql;
                // The placeholder "(SQL not available)" is treated like blank SQL, so the summary
                // is returned alone without an empty code block.
                if (!string.IsNullOrWhiteSpace(lastSql) && lastSql != "(SQL not available)")
                {
                    return $"{summary}\n\n```sql\n{lastSql}\n```";
                }

                return summary;
            }

            return "The agent completed the request but did not return a summary answer.";
        }

        var reason = response.TerminationReason;

        // The three limit reasons for steps, tool calls and model calls share one message. Any
        // unlisted reason, including null, falls to the last arm, which embeds the raw reason in
        // parentheses, so a null reason shows "()".
        return reason switch
        {
            "Cancelled" =>
                "This request was cancelled.",
            "Timeout" =>
                "This request took too long and was stopped. Try a narrower question, or try again.",
            "MaxStepsReached" or "MaxToolCallsReached" or "MaxModelCallsReached" =>
                "This request required more steps than allowed and could not be completed. Try breaking it into a simpler question.",
            "LoopDetected" =>
                "The agent could not make progress on this request and stopped to avoid repeating itself. Please rephrase your question.",
            "ToolError" =>
                "A database operation failed while answering this request. Please try again or contact support if this continues.",
            "ModelError" =>
                "The AI model was unable to process this request. Please try again shortly.",
            "PolicyViolation" =>
                "This request could not be completed because it did not meet the database's query policy.",
            _ =>
                $"The agent could not complete this request ({reason}).",
        };
    }
}
