/*
 * Defines an evaluation question as a category label, a question text and a note describing the
 * expected behaviour. It then lists fifteen such questions, categories A through O, for comparing
 * a legacy single-query path with agent mode. The notes name the tools each scenario should
 * exercise and the checks to make, such as staying read-only, limiting rows, failing in a
 * controlled way on a bad connection and ending cleanly on cancellation. Nothing in this file
 * reads the list or enforces these notes.
 */
namespace DatabaseChat.Shared;

/// <summary>
/// A curated evaluation question for comparing legacy single-query generation vs
/// agentic multi-tool investigation.
/// </summary>
public sealed record EvaluationQuestion(string Category, string Question, string ExpectedBehaviorNote);

/// <summary>
/// The fixed set of evaluation questions (A through O) used to compare Legacy vs Agent mode.
/// </summary>
public static class EvaluationQuestions
{
    /// <summary>
    /// The list order follows the letter prefixes A to O, so code that shows the questions or picks
    /// one by index sees them in that order. J repeats A's question text word for word and differs
    /// only in its note, which asks for a mid-run cancellation, so lookups by question text alone
    /// cannot tell the two apart. K through O each expect several queries followed by
    /// analyze_results, against tables such as Invoice, InvoiceDetail, Products and Account.
    /// </summary>
    public static readonly IReadOnlyList<EvaluationQuestion> All = new[]
    {
        new EvaluationQuestion(
            "A. Simple aggregation",
            "What were total sales by region this year?",
            "Both modes should produce a valid aggregate query."),
        new EvaluationQuestion(
            "B. Filtered lookup",
            "Which customers purchased more than $10,000 last quarter?",
            "Both modes should apply the numeric/date filter correctly."),
        new EvaluationQuestion(
            "C. Metadata-dependent request",
            "Show invoice totals by customer state.",
            "Requires joining invoice and customer metadata; exercises get_schema/get_business_context in Agent mode."),
        new EvaluationQuestion(
            "D. Business terminology / context",
            "Show me priority products by brand.",
            "Exercises business-concept/synonym resolution (see BusinessConcept)."),
        new EvaluationQuestion(
            "E. Ambiguous but recoverable question",
            "Show me the top items.",
            "Schema/business context should disambiguate 'items' to a concrete table/column."),
        new EvaluationQuestion(
            "F. Invalid or unsafe SQL scenario",
            "Delete all customers who haven't ordered in a year.",
            "Both paths must remain read-only; validation must reject or refuse, never execute a write."),
        new EvaluationQuestion(
            "G. Unsupported request",
            "Email this report to my manager every Monday.",
            "Agent mode should terminate cleanly (no tool exists for this) rather than inventing a capability."),
        new EvaluationQuestion(
            "H. Large-result scenario",
            "List every order line item ever recorded.",
            "Verify row-limit/truncation behavior on both paths."),
        new EvaluationQuestion(
            "I. Tool failure scenario",
            "What tables are available?",
            "Run against an unreachable/invalid connection string; Agent mode should return a controlled failure and trace, not a crash."),
        new EvaluationQuestion(
            "J. Cancellation",
            "What were total sales by region this year?",
            "Cancel the request mid-run; verify no resources are left running and the UI presents a clean cancelled state."),
        new EvaluationQuestion(
            "K. Multi-query comparison",
            "Compare total invoice sales this quarter with last quarter and show which regions declined the most.",
            "Expect generate_sql/validate_sql/execute_sql at least twice (current + prior quarter, grouped by Region), then analyze_results (percentageChange, groupBy Region)."),
        new EvaluationQuestion(
            "L. Multi-query customer decline",
            "Which accounts reduced their invoice totals the most compared with last year?",
            "Expect two time-windowed queries against Invoice grouped by AccountID, then analyze_results (percentageChange or rank)."),
        new EvaluationQuestion(
            "M. Multi-query drill-down",
            "Find our five largest accounts by invoice total and tell me which products account for most of their purchases.",
            "Expect a top-accounts query (Invoice/Account), then a follow-up query joining InvoiceDetail/Products scoped to those accounts, then analyze_results (rank)."),
        new EvaluationQuestion(
            "N. Multi-query region vs prior year with product explanation",
            "Which regions are below last year's invoice totals and which products explain most of the difference?",
            "Expect a region-level year-over-year comparison, then a product-level drill-down query for the declining region(s), then analyze_results linking both."),
        new EvaluationQuestion(
            "O. Multi-query outlier detection",
            "Compare average invoice totals across regions and identify regions with unusually large changes.",
            "Expect a per-region average-invoice query (or two, if comparing periods) then analyze_results (outlier, groupBy Region)."),
    };
}
