/*
 * Declares a vector store whose one method, Search, takes a vector as a string and returns a
 * string asynchronously.
 */
namespace DatabaseChat.Application.Interfaces
{
    public interface IVectorStore
    {
        Task<string> Search(string vector);
    }
}
