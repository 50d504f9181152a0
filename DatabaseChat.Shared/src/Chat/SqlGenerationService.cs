/*
 * Turns a natural-language question into SQL. It builds a prompt from the question, the schema
 * text and the database type, sends the prompt through the IAiUserService passed in, and strips
 * extra words from the reply with AIQuestionTypes.
 */
using DatabaseChat.Shared.Helpers;
using DatabaseChat.Shared.OpenApiHelpers;
using System.Threading;
using System.Threading.Tasks;


namespace DatabaseChat.Shared.Chat;

public interface ISqlGenerationService
{
  Task<string> GenerateSqlAsync(
      string naturalLanguageQuery,
      string schema,
      string databaseType,
      IAiUserService aiUserService,
      CancellationToken cancellationToken = default);
}

public sealed class SqlGenerationService : ISqlGenerationService
{
  public async Task<string> GenerateSqlAsync(
      string naturalLanguageQuery,
      string schema,
      string databaseType,
      IAiUserService aiUserService,
      CancellationToken cancellationToken = default)
  {
    var prompt = AIQuestionTypes.BuildQueryValidationPrompt(
        naturalLanguageQuery, schema, databaseType);

    // Because the AI service comes in as a parameter, each call can use a different service with
    // the same instance.
    var sql = await aiUserService.AskAsync(prompt, cancellationToken);
    return AIQuestionTypes.StripUnnecessaryWords(sql);
  }
}
