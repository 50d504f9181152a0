namespace DatabaseChat.DataContracts.Models;

public class FeedbackRequest
{
    public string? Type { get; set; }
    public string? Email { get; set; }
    public string? Message { get; set; }
}
