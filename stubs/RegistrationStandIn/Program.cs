// RegistrationStandIn: a stand-in for the vendor's product registration and product feed service,
// for local runs and tests. It answers the two calls DatabaseChat makes against "Registration:BaseUrl":
//   POST api/register.php      keeps the registration it got (in memory, for this process) and acknowledges it
//   GET  api/product-feed.php  returns a ProductFeed built from the "Feed" section of its appsettings.json
// Start: dotnet run --project stubs/RegistrationStandIn [-- --urls http://127.0.0.1:5180]

using System.Collections.Concurrent;
using DatabaseChat.DataContracts.Models;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5180");
var app = builder.Build();
var registrations = new ConcurrentQueue<Registration>();

app.MapPost("/api/register.php", (Registration registration) =>
{
    // The same three fields the product checks before posting are required here.
    if (string.IsNullOrWhiteSpace(registration.FirstName) || string.IsNullOrWhiteSpace(registration.Email) || string.IsNullOrWhiteSpace(registration.DatabaseProvider))
    {
        return Results.BadRequest(new { registered = false, error = "FirstName, Email and DatabaseProvider are required." });
    }

    registrations.Enqueue(registration);
    app.Logger.LogInformation("Registered {Email} ({Product} {Version}, {Mode}, {DatabaseProvider})",
        registration.Email, registration.Product, registration.Version, registration.Mode, registration.DatabaseProvider);
    return Results.Ok(new
    {
        registered = true,
        registration.Email,
        registration.Product,
        registration.Version,
        registration.DatabaseProvider,
        registrationsForEmail = registrations.Count(r => string.Equals(r.Email, registration.Email, StringComparison.OrdinalIgnoreCase))
    });
});

app.MapGet("/api/product-feed.php", () => app.Configuration.GetSection("Feed").Get<ProductFeed>() ?? new ProductFeed());

app.Run();

sealed record Registration(string? FirstName, string? Email, string? DatabaseProvider, string? Product, string? Version, string? Mode);
