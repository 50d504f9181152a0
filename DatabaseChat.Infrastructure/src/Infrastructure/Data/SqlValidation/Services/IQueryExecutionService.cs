/*
 * Declares two asynchronous ways to run a select statement against a connection label. Each
 * returns a QueryResult and takes an optional cancellation token, and one is named for SQL that
 * has already been validated.
 */
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Infrastructure.Data.SqlValidation.Results;
using System.Threading.Tasks;

namespace DatabaseChat.Infrastructure.Data.SqlValidation.Services
{
    public interface IQueryExecutionService
    {
        Task<QueryResult> ExecuteSelectAsync(
            ConnectionLabel connection,
            string sql,
            CancellationToken cancellationToken = default);

        Task<QueryResult> ExecutePreValidatedSelectAsync(
            ConnectionLabel connection,
            string sql,
            CancellationToken cancellationToken = default);
    }
}
