/*
 * Turns a named business concept into prompt text that describes it against the current run's
 * workspaces, initial catalog and metric definitions, and returns that text as a tool result.
 * ExecuteAsync reads case-insensitive JSON arguments and asks the business context service to
 * build the concept. It then renders that concept as a prompt. When a related name is supplied, it
 * also builds a second concept and appends a join prompt for the pair. The injected run context
 * and service are read on each call, and the tool keeps no state of its own between calls.
 */
using DatabaseChatAgent.Core.Tools;
using DatabaseChatAgent.DatabaseChatTools.RunContext;
using DatabaseChat.Application.Interfaces;
using System.Text.Json;

namespace DatabaseChatAgent.DatabaseChatTools.Tools;

/// <summary>
/// Builds an AI-readable description of the selected workspace's tables/columns for a named business concept (e.g. "Sales", "Customers").
/// Wraps the existing <see cref="IBusinessContextService.ToBusinessConceptPrompt"/> — the AI should call this alongside <see cref="SchemaMetadataTool"/>
/// to assemble a real schema string before calling <see cref="SqlGenerationTool"/>, rather than passing a free-form schemaContext blob.
/// </summary>
public sealed class BusinessContextTool : IAgentTool
{
    private readonly IAgentRunContext _runContext;
    private readonly IBusinessContextService _businessContextService;

    public BusinessContextTool(IAgentRunContext runContext, IBusinessContextService businessContextService)
    {
        _runContext = runContext;
        _businessContextService = businessContextService;
    }

    public string Name => "get_business_context";

    public string Description =>
        "Builds an AI-readable description of the selected workspace's tables and columns for a named business concept (e.g. \"Sales\", \"Customers\"). " +
        "Use this alongside get_schema to assemble a real schema string before calling generate_sql. " +
        "Optionally pass 'relatedName'/'relatedDescription' too (a narrower follow-up use) to check for an explicitly approved relational-ID join between two concepts - useful when business-context data has been configured for this connection and you want its officially sanctioned join. " +
        "If it comes back saying no approved join was found, that is NOT proof no relationship exists - most connections have no business-context data configured at all, which is the normal/common case, not a red flag. In that case, join on get_schema's own foreign-key-shaped columns instead (a column ending in Id/Number/Code whose name matches another table's primary-key-shaped column) - that is the standard, expected way to join real, existing tables/columns absent a business-context override, and doing so is not 'inventing' a join any more than a human analyst reading the same schema would be. Only decline to answer when no plausible join can be found through either this tool or get_schema's columns - then explain to the user specifically what relationship is missing. " +
        "If an authoritative business-metric definition exists for the named concept (e.g. a curated definition of \"Revenue\"), it is returned as a block literally labeled 'AUTHORITATIVE METRIC DEFINITION' - its calculation/relationships/filters/date basis MUST be followed exactly, not re-derived from the schema. When no such block is present for a metric term the question uses, you may derive a reasonable interpretation from the schema yourself, but your final answer to the user must then clearly say the metric was inferred, not confirmed by an authoritative business definition.";

    public string InputSchema =>
        """
        {"type":"object","properties":{
            "name":{"type":"string"},
            "description":{"type":"string"},
            "relatedName":{"type":"string"},
            "relatedDescription":{"type":"string"}
        },"required":["name","description"],"additionalProperties":false}
        """;

    /// <summary>
    /// Every property is nullable, so a property missing from the JSON comes through as null
    /// instead of making deserialization fail; the checks below decide what is actually required.
    /// </summary>
    private sealed record Args(string? Name, string? Description, string? RelatedName, string? RelatedDescription);

    public Task<AgentToolExecutionResult> ExecuteAsync(string argumentsJson, CancellationToken cancellationToken)
    {
        // Malformed JSON makes JsonSerializer throw here, while a JSON literal null yields a null
        // args that the next check turns into a failure result.
        var args = JsonSerializer.Deserialize<Args>(argumentsJson, ToolJsonOptions.CaseInsensitive);

        // Only a blank name is rejected; a missing description is accepted and passed on as an
        // empty string.
        if (args is null || string.IsNullOrWhiteSpace(args.Name))
        {
            // Marked non-retryable with the invalid-arguments category, since repeating the same
            // arguments would fail the same way.
            return Task.FromResult(AgentToolExecutionResult.Fail(
                "Both 'name' and 'description' are required.",
                isRetryable: false,
                errorCategory: AgentToolErrorCategory.InvalidArguments));
        }

        // The concept is built from the run context's current workspaces, catalog and metric
        // definitions, so the same name can yield different text in different runs.
        var businessConcept = _businessContextService.CreateBusinessConcept(
            args.Name,
            args.Description ?? "",
            _runContext.Workspaces,
            _runContext.InitialCatalog,
            _runContext.MetricDefinitions);

        // Rendering receives the same InitialCatalog that was used to build the concept.
        var prompt = _businessContextService.ToBusinessConceptPrompt(businessConcept, _runContext.InitialCatalog);

        // Related-concept support, not a second first-class model: if another concept is provided, append the
        // exact pre-formatted APPROVED RELATIONSHIP block (only when one actually exists for this connection's
        // business-context data) rather than letting the AI infer a join from schema alone - IBusinessContextService
        // owns which tables back each concept and how the join is rendered.
        if (!string.IsNullOrWhiteSpace(args.RelatedName))
        {
            // The related concept is built exactly like the primary one, and a missing related
            // description likewise becomes an empty string.
            var relatedConcept = _businessContextService.CreateBusinessConcept(
                args.RelatedName,
                args.RelatedDescription ?? "",
                _runContext.Workspaces,
                _runContext.InitialCatalog,
                _runContext.MetricDefinitions);

            // Both sides of the join get the same InitialCatalog, so the pair is looked up within
            // one catalog; the service alone decides whether a join block or a not-found message
            // comes back.
            var joinPrompt = _businessContextService.ToBusinessConceptJoinPrompt(
                args.Name,
                businessConcept,
                _runContext.InitialCatalog,
                args.RelatedName,
                relatedConcept,
                _runContext.InitialCatalog);

            // For example, a concept prompt "A" and a join prompt "B" produce "A\nB", with the
            // join text always placed after the concept text.
            prompt = $"{prompt}\n{joinPrompt}";
        }

        // Nothing here is awaited, so the finished result is wrapped in an already completed Task.
        return Task.FromResult(AgentToolExecutionResult.Ok(prompt));
    }
}
