/*
 * Returns an already completed task whose text embeds the given vector string.
 */
using DatabaseChat.Application.Interfaces;

namespace DatabaseChat.Infrastructure.VectorDB;

public class QdrantVectorStore : IVectorStore
{
    public Task<string> Search(string vector) => Task.FromResult($"Context for: {vector}");
}
