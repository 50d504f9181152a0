/*
 * Declares an asynchronous lookup that returns database names for a connection profile.
 */
namespace DatabaseChat.Infrastructure.Data
{
    public interface IDatabaseDiscoveryService
    {
        Task<List<string>> GetDatabases(DatabaseConnectionProfileRecord profile);
    }
}
