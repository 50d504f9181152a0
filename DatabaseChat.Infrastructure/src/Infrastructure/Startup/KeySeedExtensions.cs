/*
 * At startup, applies pending EF Core migrations and then, if the key table is empty, asks the key
 * store to rotate so that a first key exists; all of this runs in one DI scope that is disposed at
 * the end.
 */
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
using DatabaseChat.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DatabaseChat.Infrastructure.Startup;

public static class KeySeedExtensions
{
    public static async Task EnsureEncryptionKeyAsync(this IServiceProvider services)
    {
        using IServiceScope scope = services.CreateScope();

        ApplicationDbContext db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Migration sits outside the try, so its failures propagate to the caller, while failures
        // during key seeding below are only written to the console.
        await db.Database.MigrateAsync();

        try
        {
            // Check if there is at least one key in the database
            bool hasAnyKey = await db.EncryptionKeys.AnyAsync();

            if (!hasAnyKey)
            {
                IEncryptionKeyStore keyStore = scope.ServiceProvider.GetRequiredService<IEncryptionKeyStore>();
                _ = await keyStore.RotateKeyAsync(); // Creates the first key
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($@"An error occurred while ensuring encryption key: {ex.Message}");
        }
    }
}
