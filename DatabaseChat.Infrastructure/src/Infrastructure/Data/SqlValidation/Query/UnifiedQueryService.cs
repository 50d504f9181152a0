/*
 * Runs one user input as SQL along one of two paths, chosen by the caller's selected mode or, when
 * none is given, by QueryInputClassifier. In SQL mode the input text is executed unchanged with an
 * empty parameter list. In the other mode IAiSqlGenerator produces SQL and parameters, the
 * @CurrentUserName parameter is set to the caller's user name, and the result is executed. Both
 * paths execute through ReadOnlyQueryService and copy its success flag, error and result into a
 * UnifiedQueryResponse with the mode used and the final SQL.
 */
using DatabaseChat.Infrastructure.Data.SqlValidation.Shared;

namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query;

public sealed class UnifiedQueryService
{
    private readonly ReadOnlyQueryService _readOnlyQueryService;
    private readonly IAiSqlGenerator _aiSqlGenerator;

    public UnifiedQueryService(
        ReadOnlyQueryService readOnlyQueryService,
        IAiSqlGenerator aiSqlGenerator)
    {
        _readOnlyQueryService = readOnlyQueryService;
        _aiSqlGenerator = aiSqlGenerator;
    }

    public async Task<UnifiedQueryResponse> RunAsync(
        string input,
        string currentUserName,
        QueryInputMode? selectedMode = null,
        CancellationToken cancellationToken = default)
    {
        // Blank input fails before classification or execution; a null input is reported back as
        // an empty string.
        if (string.IsNullOrWhiteSpace(input))
        {
            return new UnifiedQueryResponse
            {
                Success = false,
                ErrorMessage = "Please enter a query or question.",
                OriginalInput = input ?? ""
            };
        }

        // An explicit selection always wins over the classifier's guess.
        var mode = selectedMode ?? QueryInputClassifier.Classify(input);

        if (mode == QueryInputMode.Sql)
        {
            // The raw SQL is wrapped in the generator's response shape so both paths share one
            // executor; EnforceServerOwnedParameters is not applied here, so the parameter list
            // stays empty.
            var sqlRequest = new LlmSqlResponse
            {
                Sql = input,
                Parameters = new List<LlmSqlParameter>()
            };

            var sqlResult = await _readOnlyQueryService.ExecuteAsync(
                sqlRequest,
                cancellationToken);

            return new UnifiedQueryResponse
            {
                Success = sqlResult.Success,
                ModeUsed = QueryInputMode.Sql,
                OriginalInput = input,
                FinalSql = input,
                Parameters = sqlRequest.Parameters,
                ErrorMessage = sqlResult.ErrorMessage,
                Result = sqlResult
            };
        }

        var llmResponse = await _aiSqlGenerator.GenerateSqlAsync(
            input,
            currentUserName,
            cancellationToken);

        // Runs before execution so the executed parameters carry the caller's name regardless of
        // what the generator returned.
        EnforceServerOwnedParameters(llmResponse, currentUserName);

        var aiResult = await _readOnlyQueryService.ExecuteAsync(
            llmResponse,
            cancellationToken);

        return new UnifiedQueryResponse
        {
            Success = aiResult.Success,
            ModeUsed = QueryInputMode.NaturalLanguage,
            OriginalInput = input,
            FinalSql = llmResponse.Sql,
            Parameters = llmResponse.Parameters,
            ErrorMessage = aiResult.ErrorMessage,
            Result = aiResult
        };
    }

    private static void EnforceServerOwnedParameters(
        LlmSqlResponse response,
        string currentUserName)
    {
        // Matches ignoring case, so "@currentusername" is found and updated in place with its own
        // casing kept; only the first match is changed, and when none exists a new parameter is
        // appended.
        var existing = response.Parameters
            .FirstOrDefault(p =>
                p.Name.Equals("@CurrentUserName", StringComparison.OrdinalIgnoreCase));

        if (existing is null)
        {
            response.Parameters.Add(new LlmSqlParameter
            {
                Name = "@CurrentUserName",
                Type = "nvarchar",
                Value = currentUserName
            });

            return;
        }

        // The type is overwritten too, so a generated parameter declared with another type is sent
        // as nvarchar.
        existing.Type = "nvarchar";
        existing.Value = currentUserName;
    }
}
