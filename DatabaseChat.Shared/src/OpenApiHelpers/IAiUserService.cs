using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DatabaseChat.DataContracts.Models;
using Humanizer;
using Microsoft.Extensions.Configuration;

#pragma warning disable OPENAI001
#pragma warning disable OPENAI0001
using OpenAI.Responses;

namespace DatabaseChat.Shared.OpenApiHelpers;

/// <summary>
/// Used by SqlGenerationService to send prompts and get back the reply text.
/// </summary>
public interface IAiUserService
{
    /// <summary>
    /// Sends a prompt to the AI provider and returns the response text.
    /// </summary>
    Task<string> AskAsync(string prompt, CancellationToken cancellationToken = default);
}
