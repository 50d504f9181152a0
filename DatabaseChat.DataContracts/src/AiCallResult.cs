/*
 * Holds the fields of one AI provider call's outcome as plain settable properties. OpenAiCallKind
 * records whether the call was for text, image generation or web search.
 */
namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// Outcome of one call to an AI provider.
/// </summary>
public class AiCallResult
{
    public bool Success { get; set; }
    public OpenAiCallKind Kind { get; set; }
    public string? ResponseId { get; set; }
    public string? Status { get; set; }
    public string? IncompleteReason { get; set; }
    public string? OutputText { get; set; }
    public string? ErrorType { get; set; }
    public string? ErrorMessage { get; set; }
}

public enum OpenAiCallKind
{
    Text,
    ImageGeneration,
    WebSearch
}
