/*
 * Wires the chat application into dependency injection: a PostgreSQL-backed EF Core context,
 * scoped application, retrieval, SQL and encryption services, and two typed HTTP clients for
 * registration and the product feed. Scoped lifetimes tie each service to one request scope, along
 * with the context it may share. The same collection is returned so calls can be chained.
 */
using DatabaseChat.Application.Interfaces;
using DatabaseChat.Application.Services;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Tools;
using DatabaseChat.Infrastructure.Data.SqlValidation.Query;
using DatabaseChat.Infrastructure.Data.SqlValidation.Services;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Infrastructure.VectorDB;
using DatabaseChat.Shared.Chat;
using DatabaseChat.Security;
using DatabaseChat.Shared.Registration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace DatabaseChat.Shared.Service
{
    public static class DatabaseChatServiceRegistration
    {
        public static IServiceCollection AddDatabaseChatServices(this IServiceCollection services, string connectionString)
        {
            services.AddDbContext<ApplicationDbContext>(
                opt =>
                {
                    // Migrations are looked up in the infrastructure assembly rather than the one
                    // holding the context.
                    opt.UseNpgsql(connectionString, x => x.MigrationsAssembly("DatabaseChat.Infrastructure"));
                    // Replaces EF Core's default value converter selector with the one named here
                    // for the whole context.
                    opt.ReplaceService<IValueConverterSelector, StronglyTypedIdValueConverterSelector>();
                }
                , ServiceLifetime.Scoped,
                    ServiceLifetime.Scoped);
            services.AddScoped<SharedLib>();
            services.AddScoped<ChatOrchestrator>();
            services.AddScoped<RAGService>();
            services.AddScoped<IEmbeddingService, EmbeddingService>();
            services.AddScoped<IVectorStore, QdrantVectorStore>();
            services.AddScoped<ILLMService, LlmService>();
            services.AddScoped<ISchemaMetadataService, SchemaMetadataService>();
            services.AddScoped<IBusinessContextService, BusinessContextService>();
            services.AddScoped<IBusinessMetricDefinitionStore, BusinessMetricDefinitionStore>();
            services.AddScoped<ISqlGenerationService, SqlGenerationService>();
            services.AddScoped<ISqlValidationService, SqlValidationService>();
            services.AddScoped<IQueryExecutionService, QueryExecutionService>();

            services.AddScoped<IMessageEncryptionService, MessageEncryptionService>();
            services.AddScoped<EncryptionKeyRotationService>();
            services.AddScoped<EfEncryptionKeyStore>();
            // Typed client: the registration service receives an HttpClient configured here, with
            // a 15 second timeout whose expiry the service logs as a timed-out registration.
            services
                .AddHttpClient<
                    IDatabaseChatRegistrationService,
                    DatabaseChatRegistrationService>((sp, client) =>
                {
                    // The trailing slash matters; without it a relative request path would replace
                    // the last segment instead of appending. "Registration:BaseUrl" replaces the
                    // vendor address.
                    client.BaseAddress = new Uri(sp.GetService<IConfiguration>()?["Registration:BaseUrl"] ?? "https://www.productvendor.example/");
                    // If IConfiguration is not registered or the key is absent, the built-in
                    // address is used; a malformed configured value makes new Uri throw when the
                    // client is created.
                    client.Timeout = TimeSpan.FromSeconds(15);
                });

            services
                .AddHttpClient<
                    IProductFeedService,
                    ProductFeedService>((sp, client) =>
                {
                    // Reads the same configuration key and fallback as registration, so both
                    // clients always point at one host; the shorter timeout bounds the feed
                    // request.
                    client.BaseAddress = new Uri(sp.GetService<IConfiguration>()?["Registration:BaseUrl"] ?? "https://www.productvendor.example/");
                    client.Timeout = TimeSpan.FromSeconds(10);
                });

            return services;
        }

    }
}
