/*
 * Declares an empty interface that callers and implementations can refer to by type.
 */
namespace DatabaseChat.Application.Interfaces
{
    public interface IEmbeddingService
    {
    }
}
