/*
 * Contract that asks the database chat agent a question and returns its response.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DatabaseChat.Shared
{
  public interface IDatabaseChatAgentService
  {
    Task<DatabaseChatAgentResponse> AskAsync(DatabaseChatAgentRequest request, CancellationToken cancellationToken = default);
  }
}
