/*
 * Holds a feedback submission: an optional Type, plus Email and Message marked Required for
 * validation.
 */
using System.ComponentModel.DataAnnotations;

namespace DatabaseChat.DataContracts.Models;

public class FeedbackRequest
{
    public string? Type { get; set; }
    [Required]
    public string? Email { get; set; }
    [Required]
    public string? Message { get; set; }
}
