/*
 * Declares asynchronous storage for business metric definitions: reading the ones tied to one
 * database connection profile by its numeric id, and saving a single definition, which yields a
 * definition back.
 */
using DatabaseChat.DataContracts.Models.BusinessModels;

namespace DatabaseChat.Application.Interfaces
{
    public interface IBusinessMetricDefinitionStore
    {
        Task<IReadOnlyList<BusinessMetricDefinition>> GetForConnectionAsync(
            int databaseConnectionProfileId,
            CancellationToken cancellationToken = default);

        Task<BusinessMetricDefinition> SaveAsync(
            BusinessMetricDefinition definition,
            CancellationToken cancellationToken = default);
    }
}
