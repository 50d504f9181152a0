namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// Outcome of a connection test, with the message to show.
/// </summary>
public sealed class ConnectionTestResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;

    public static ConnectionTestResult Passed(string message) => new() { Success = true, Message = message };

    public static ConnectionTestResult Failed(string message) => new() { Success = false, Message = message };
}
