/*
 * Configures and starts the DatabaseChat web host. It reads settings into a shared
 * ServerInfoOptions object and registers the data, language-model, vector, encryption and agent
 * services. In Standalone mode it migrates the PostgreSQL database and seeds an encryption key,
 * then builds the middleware pipeline and a few admin-only endpoints. The order matters: all
 * service registrations and settings changes happen before builder.Build(), and the database work
 * happens after it but before app.Run(). Startup failures are either rewrapped with a plainer
 * message or logged to a crash file and rethrown.
 */
using Host.DatabaseChat.Components;
using Host.DatabaseChat.Components.classes;
using Host.DatabaseChat.Components.Pages.NaturalLanguage.Classes;
using Host.DatabaseChat.Components.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Holds the async entry point; the whole startup sequence, including the blocking app.Run(), sits
/// inside one try block so that configuration, migration and runtime failures all reach the catch
/// clauses.
/// </summary>
public class Program
{
    private static async Task Main(string[] args)
    {
        try
        {
            // Setting the content root to the binary folder lets appsettings files be found beside
            // the executable even when the process starts from another working directory, such as
            // under systemd.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });

            // Read from the builder's default sources (command line, environment variables,
            // appsettings.json); an empty or missing value stops startup before anything else is
            // configured.
            var environmentName = builder.Configuration.GetSection("EnvironmentName").Value;
            if(environmentName == null || string.IsNullOrEmpty(environmentName))
            {
                throw new Exception("EnvironmentName is not set in configuration. Please set it to 'Development', 'Production', or any custom environment you want to use.");

            }

            // Re-adding the sources after the environment name is known keeps their precedence:
            // the environment file overrides appsettings.json, and environment variables, added
            // last, override both.
            builder.Configuration.SetBasePath(builder.Environment.ContentRootPath);
            builder.Configuration.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
            builder.Configuration.AddJsonFile($"appsettings.{environmentName}.json", optional: true, reloadOnChange: true);
            builder.Configuration.AddEnvironmentVariables();

            // A separate configuration is built only from the environment-specific file, so Urls
            // is not taken from appsettings.json or environment variables; without the key it
            // falls back to localhost port 5055.
            var managementSettings = new ConfigurationBuilder().AddJsonFile($"appsettings.{environmentName}.json", optional: true, reloadOnChange: true).Build();

            var urls = managementSettings["Urls"] ?? "http://localhost:5055";
                

            var serverInfo = new DatabaseChat.Domain.DataContracts.ServerInfoOptions();
            // Binds the configuration root onto the object first; the explicit ServerInfo keys
            // below then overwrite those properties, and each missing key becomes an empty string.
            builder.Configuration.Bind(serverInfo);
            serverInfo.EnvironmentName = environmentName;
            serverInfo.ChatUrl = builder.Configuration.GetSection("ServerInfo")["ChatUrl"] ?? string.Empty;
            serverInfo.CodeVersion = builder.Configuration.GetSection("ServerInfo")["CodeVersion"] ?? string.Empty;
            serverInfo.Version = builder.Configuration.GetSection("ServerInfo")["Version"] ?? string.Empty;
            serverInfo.DefaultConnection = builder.Configuration.GetSection("ServerInfo")["DefaultConnection"] ?? string.Empty;
            serverInfo.Mode = builder.Configuration.GetSection("ServerInfo")["Mode"] ?? string.Empty;
            serverInfo.ServiceHostName = builder.Configuration.GetSection("ServerInfo")["ServiceHostName"] ?? string.Empty;
            serverInfo.WindowsName = builder.Configuration.GetSection("ServerInfo")["WindowsName"] ?? string.Empty;
            var serviceHostName = serverInfo.ServiceHostName ?? "NotSet";
            
            if (string.IsNullOrEmpty(serverInfo.ChatUrl))
            {
                throw new Exception("ChatUrl is not configured. Cannot continue!");
            }

            // The instance itself is registered, so the later changes to serverInfo, such as
            // DatabaseChatConfiguration and StartupError, are seen by anything that resolves it.
            builder.Services.AddSingleton(serverInfo);
            builder.Services.AddRazorComponents()
                .AddInteractiveServerComponents();

            builder.Services.AddScoped<LocalStorageService>();
            builder.Services.AddDataProtection()
                .SetApplicationName("DatabaseChat")
                .SetDefaultKeyLifetime(TimeSpan.FromDays(60));
            

            builder.Services.AddScoped<DataProtectionService>();
            // Consumers of IOptions<ServerInfoOptions> get a separate instance bound only from the
            // ServerInfo section, which lacks the EnvironmentName override and the later runtime
            // changes.
            builder.Services.Configure<DatabaseChat.Domain.DataContracts.ServerInfoOptions>(builder.Configuration.GetSection("ServerInfo"));


            // The context uses the Npgsql PostgreSQL provider with the DefaultConnection string,
            // and both the context and its options are scoped.
            builder.Services.AddDbContext<DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context.ApplicationDbContext>(options =>
                    options.UseNpgsql(serverInfo.DefaultConnection),
                contextLifetime: ServiceLifetime.Scoped,
                optionsLifetime: ServiceLifetime.Scoped);


            builder.Services.AddScoped<DatabaseChat.Shared.Llm_Vector.IChatService, DatabaseChat.Shared.Llm_Vector.ChatService>();
            builder.Services.AddScoped<DatabaseChat.Shared.Llm_Vector.ILocalLLM, DatabaseChat.Shared.Llm_Vector.LocalLlmService>();
            builder.Services.AddScoped<DatabaseChat.Shared.Llm_Vector.IVectorDatabase, DatabaseChat.Shared.Llm_Vector.VectorDbService>();
            builder.Services.AddScoped<DatabaseChat.Shared.Llm_Vector.IChatRepository, DatabaseChat.Shared.Llm_Vector.ChatRepository>();


            AuthStandIn.AuthStandInExtensions.AddAuthStandIn(builder.Services);
            builder.Services.AddAuthorization(options =>
            {
                options.AddPolicy("AdminOnly", policy =>
                {
                    policy.RequireRole("Admin");
                });
            });


           
            builder.Services.AddMemoryCache();            
            builder.Services.AddScoped<DatabaseChat.Security.EfEncryptionKeyStore>();
            // The key store is a decorator: callers of IEncryptionKeyStore get the memory-cached
            // store wrapping the EF-backed one, so lookups can be served from the shared
            // IMemoryCache.
            builder.Services.AddScoped<DatabaseChat.Security.IEncryptionKeyStore>(sp =>
            {
                var inner = sp.GetRequiredService<DatabaseChat.Security.EfEncryptionKeyStore>();
                var cache = sp.GetRequiredService<Microsoft.Extensions.Caching.Memory.IMemoryCache>();
                return new DatabaseChat.Security.MemoryCachedEncryptionKeyStore(inner, cache);
            });
            builder.Services.AddScoped<DatabaseChat.Security.IMessageEncryptionService, DatabaseChat.Security.MessageEncryptionService>();
            
            builder.Services.AddScoped<DatabaseChat.Shared.Llm_Vector.IConnectionStringBuilderService, DatabaseChat.Shared.Llm_Vector.SqlServerConnectionStringBuilderService>();
            builder.Services.AddScoped<DatabaseChat.Shared.Llm_Vector.IConnectionTester, DatabaseChat.Shared.Llm_Vector.SqlServerConnectionTester>();
            builder.Services.AddScoped<LoadingService>();
            builder.Services.AddScoped<IFeedbackService, FeedbackService>();

            builder.Services.AddServerSideBlazor()
                .AddCircuitOptions(options => options.DetailedErrors = environmentName == "Development");
            builder.Services.AddRazorComponents();
            TrialFile.CreateTrialFile();

            builder.Services.AddHttpClient();

            builder.Services.AddSingleton<StartupStatusService>();
                     

            // These settings are built from values already read above; CommandTimeout comes from
            // SessionTimeout, which only the root Bind can fill.
            serverInfo.DatabaseChatConfiguration = new DatabaseChat.Domain.DataContracts.DatabaseChatConfiguration();
            serverInfo.DatabaseChatConfiguration.MailSettings ??= new DatabaseChat.Domain.DataContracts.MailSettings();
            serverInfo.DatabaseChatConfiguration.MailSettings.Mail = builder.Configuration.GetSection("EmailsSettings")["FromAddressEmail"] ?? string.Empty;
            serverInfo.DatabaseChatConfiguration.DBSettings = new DatabaseChat.Domain.DataContracts.DBSettings();
            serverInfo.DatabaseChatConfiguration.DBSettings.CommandTimeout = serverInfo.SessionTimeout;
            serverInfo.DatabaseChatConfiguration.DBSettings.DefaultConnectionstring = serverInfo.DefaultConnection;
            serverInfo.DatabaseChatConfiguration.AllowedHosts = "*";
            serverInfo.DatabaseChatConfiguration.EnvironmentName = serverInfo.EnvironmentName;
            serverInfo.DatabaseChatConfiguration.SnsProtocol = "Email";

            builder.Services.AddSingleton(serverInfo.DatabaseChatConfiguration);

            DatabaseChat.Shared.Service.DatabaseChatServiceRegistration.AddDatabaseChatServices(
                builder.Services,
                serverInfo.DefaultConnection);

            builder.Services.AddScoped<DatabaseChat.Shared.IDatabaseChatGateway, DatabaseChat.Shared.StandaloneDatabaseChatGateway>();


            builder.Host.UseSystemd();
            builder.Logging.AddConsole();

            builder.Services.AddScoped<AiBuilderStateService>();
            builder.Services.AddScoped<FooterValues>();

            // GetValue<bool> returns false when the key is absent, so agent mode is off by
            // default; the API URL falls back to localhost port 62936.
            builder.Services.AddSingleton(new DatabaseChat.Shared.AgentModeOptions
            {
                Enabled = builder.Configuration.GetValue<bool>("DatabaseChat:AgentModeEnabled"),
                ApiUrl = builder.Configuration.GetValue<string>("AgentApi:Url") ?? "http://localhost:62936"
            });

            builder.Services.AddScoped<DatabaseChat.Shared.IDatabaseChatAgentGateway, DatabaseChat.Shared.DatabaseChatAgentHttpGateway>();
            builder.Services.AddScoped<DatabaseChat.Shared.IDatabaseChatAgentService, DatabaseChat.Shared.DatabaseChatAgentService>();


            // Explicit URLs are applied unless serviceHostName equals the literal NotSet;
            // otherwise Kestrel keeps the URLs from its usual configuration.
            if (serviceHostName != "NotSet")
            {
                builder.WebHost.UseUrls(urls);

            }
            // Register the state service
            builder.Services.AddScoped<QueryBuilderState>();

            // Nothing can be registered after this call, so every AddScoped or AddSingleton above
            // must run before it.
            var app = builder.Build();
            // StartupStatusService is a singleton, so the error set or cleared here is the same
            // state any component later reads.
            StartupStatusService startupStatus = app.Services.GetRequiredService<StartupStatusService>();
            // Only Standalone mode migrates the database and seeds the encryption key; other modes
            // skip both.
            if (serverInfo.Mode == "Standalone")
            {

                // Failure is reported as a non-empty error string, not an exception, so the host
                // still starts and shows the error instead of crashing.
                serverInfo.StartupError = DatabaseChat.WebFramework.API.StartupClassConfigurations.ServiceCollection.ServiceCollectionExtensions.AddAndMigrateDatabases(app);

                if (!string.IsNullOrEmpty(serverInfo.StartupError))
                {
                    startupStatus = app.Services.GetRequiredService<StartupStatusService>();
                    startupStatus.SetError(
                        "Database Connection Error",
                        serverInfo.StartupError,
                        serverInfo.DefaultConnection);
                    Console.WriteLine($"The PostgreSQL Database is NOT on-line");
                }
                else
                {
                    startupStatus.Clear();
                    Console.WriteLine("The PostgreSQL Database is on-line");
                    // The key is seeded only after a successful migration, because the key store
                    // relies on the database.
                    await DatabaseChat.Infrastructure.Startup.KeySeedExtensions.EnsureEncryptionKeyAsync(app.Services);

                }

            }

            // The pipeline branch follows the EnvironmentName setting, not builder.Environment, so
            // the two can differ.
            if (environmentName == "Development")
            {
                app.UseDeveloperExceptionPage();
                Console.WriteLine("Running as: " + environmentName);

            }
            else
            {
                app.UseExceptionHandler("/Error", createScopeForErrors: true);
                app.UseHsts();
            }
            // Error status codes without a body are re-run through the /not-found path.
            app.UseStatusCodePagesWithReExecute("/not-found");

            // HTTPS redirection is off unless Hosting:UseHttps is set to true; a missing key reads
            // as false.
            var useHttps = builder.Configuration.GetValue<bool>("Hosting:UseHttps");
            if (useHttps)
            {
                app.UseHttpsRedirection();
            }
            app.UseAntiforgery();
            app.MapStaticAssets();
            app.UseStaticFiles();

            app.MapRazorComponents<App>()
                .AddInteractiveServerRenderMode();


            if (serverInfo.Mode == "Standalone")
            {
                // The rotation service is bound from dependency injection as an endpoint
                // parameter, and the route exists only in Standalone mode and requires the Admin
                // role.
                app.MapPost("/api/admin/rotate-key", async (DatabaseChat.Security.EncryptionKeyRotationService rotationService, CancellationToken ct) =>
                {
                    var result = await rotationService.RotateNowAsync(ct);
                    return Results.Ok(new { result });
                }).RequireAuthorization("AdminOnly");

            }
           

            // The request body is bound from JSON, its Message is decrypted with the registered
            // encryption service, and the plaintext is returned to the admin caller.
            app.MapPost("/api/messages", async (
                DatabaseChat.DataContracts.Models.Messages.SendEncryptedMessageRequest request,
                DatabaseChat.Security.IMessageEncryptionService encryptionService,
                CancellationToken ct) =>
            {
                var plaintext = await encryptionService.DecryptAsync(request.Message, ct);

                return Results.Ok(new { success = true, plaintext });
            }).RequireAuthorization("AdminOnly");

            app.MapGet("/shutdown", (IHostApplicationLifetime lifetime) =>
            {
                // The stop is delayed 1.5 seconds on a background task so the closing page below
                // can reach the browser before the host shuts down.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(1500);
                    lifetime.StopApplication();
                });

                return Results.Content(@"<!DOCTYPE html>
<html>
<head>
    <title>DatabaseChat Closed</title>
    <style>
        body {
            font-family: Arial, sans-serif;
            background: #071527;
            color: white;
            display: flex;
            align-items: center;
            justify-content: center;
            height: 100vh;
            margin: 0;
        }

        .box {
            text-align: center;
            padding: 40px;
            border: 1px solid #2d6cdf;
            border-radius: 12px;
            background: #0b1f3a;
        }
    </style>
</head>
<body>
    <div class=""box"">
        <h2>DatabaseChat has been closed.</h2>
        <p>You may now close this browser window.</p>
    </div>
</body>
</html>", "text/html");
            }).RequireAuthorization("AdminOnly");

            // Blocks until the host stops; an exception raised while running also reaches the
            // catch clauses below.
            app.Run();
        }
        catch (SqlException ex)
        {
            // Database/connection startup issue
            throw new ApplicationException(
                "The service could not start because it could not connect to the database.", ex);
        }
        catch (TimeoutException ex)
        {
            // DB timeout or network timeout
            throw new ApplicationException(
                "The service could not start because a required dependency timed out.", ex);
        }
        catch (HttpRequestException ex)
        {
            // Dependency no longer reachable
            throw new ApplicationException(
                "The service could not start because a required network resource is unreachable.", ex);
        }
        catch (Exception ex)
        {
            // Only exceptions not matched by the three earlier clauses are logged here; the
            // rewrapped ones are thrown from their own clauses and never reach this file.
            var logPath = Path.Combine(AppContext.BaseDirectory, "host-startup-crash.log");
            File.AppendAllText(logPath, $"{DateTimeOffset.Now}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
            // A bare throw keeps the original stack trace, so the process still exits with the
            // failure after it is logged.
            throw;
        }
    }
}
