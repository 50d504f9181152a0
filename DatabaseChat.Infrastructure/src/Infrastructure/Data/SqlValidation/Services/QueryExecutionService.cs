/*
 * Creates a new ReadOnlyQueryService for the given ConnectionLabel on each call and forwards the
 * SQL and cancellation token to it. No state is kept between calls.
 */
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Infrastructure.Data.SqlValidation.Results;

namespace DatabaseChat.Infrastructure.Data.SqlValidation.Services
{
    public sealed class QueryExecutionService : IQueryExecutionService
    {
        public Task<QueryResult> ExecuteSelectAsync(
            ConnectionLabel connection,
            string sql,
            CancellationToken cancellationToken = default)
        {
            var readOnlyService = new ReadOnlyQueryService(connection);
            return readOnlyService.ExecuteSelectAsync(sql, cancellationToken);
        }

        /// <summary>
        /// Differs from ExecuteSelectAsync only in which ReadOnlyQueryService method receives the
        /// SQL.
        /// </summary>
        public Task<QueryResult> ExecutePreValidatedSelectAsync(
            ConnectionLabel connection,
            string sql,
            CancellationToken cancellationToken = default)
        {
            var readOnlyService = new ReadOnlyQueryService(connection);
            return readOnlyService.ExecutePreValidatedSelectAsync(sql, cancellationToken);
        }
    }
}
