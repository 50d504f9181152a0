namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// The GetQuestionData request; both values travel percent-encoded.
/// </summary>
public class AskQuestion
{
    public string? email { get; set; }
    public string? question { get; set; }
}
