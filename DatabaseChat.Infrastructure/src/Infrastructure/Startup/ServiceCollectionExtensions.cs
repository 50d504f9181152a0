using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DatabaseChat.WebFramework.API.StartupClassConfigurations.ServiceCollection
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Migrates the program's own database. Returns an empty string, or the error's message
        /// without throwing, so the host can start and show it.
        /// </summary>
        public static string AddAndMigrateDatabases(WebApplication app)
        {
            try
            {
                using var scope = app.Services.CreateScope();
                scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.Migrate();
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
