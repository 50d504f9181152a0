/*
 * Contract for retrieving text results for a query; topK defaults to five.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
#nullable enable

namespace DatabaseChat.Shared.Llm_Vector;

public interface IVectorDatabase
{
  Task<IEnumerable<string>> RetrieveAsync(string query, int topK = 5);
}
