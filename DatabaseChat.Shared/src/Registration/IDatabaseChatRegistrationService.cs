/*
 * Contract that registers a connection from a request and returns a bool result; cancellation is
 * optional.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DatabaseChat.Shared.Registration;

/// <summary>
/// Registers a DatabaseChat connection.
/// </summary>
public interface IDatabaseChatRegistrationService
{
  Task<bool> RegisterAsync(
      DatabaseChatRegistrationRequest request,
      CancellationToken cancellationToken = default);
}
