/*
 * Exposes one IDbConnection, so callers work through the ADO.NET interface rather than a specific
 * provider type.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Data;
using MySqlConnector;
using Npgsql;

namespace DatabaseChat.Infrastructure.Data.SqlServer.Dapper.Context
{
    public interface IDapperDbContext
    {
        IDbConnection Connection { get; }
    }
}
