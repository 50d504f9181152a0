/*
 * Contract for generating text from a prompt, with optional context passages.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
#nullable enable

namespace DatabaseChat.Shared.Llm_Vector;

public interface ILocalLLM
{
  Task<string> GenerateAsync(string prompt, IEnumerable<string>? context = null);
}
