/*
 * Contract that runs an agent request and returns its response object.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DatabaseChat.Shared
{
  public interface IDatabaseChatAgentGateway
  {
    Task<AgentRunResponseDto> RunAsync(AgentRunRequestDto request, CancellationToken cancellationToken = default);
  }
}
