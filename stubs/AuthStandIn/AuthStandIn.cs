// Stand-in authentication scheme: the product's real sign-in is not part of this tree. It signs
// nobody in unless the run's configuration names an admin (AuthStandIn:Admin); then every request
// is that admin, in the role Admin. Without it, calls to endpoints that need a policy get 401.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthStandIn;

public sealed class StandInAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IConfiguration configuration)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "StandIn";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var admin = configuration["AuthStandIn:Admin"];
        if (string.IsNullOrWhiteSpace(admin))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.Name, admin), new Claim(ClaimTypes.Role, "Admin")], SchemeName);
        return Task.FromResult(AuthenticateResult.Success(
            new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }
}

public static class AuthStandInExtensions
{
    public static AuthenticationBuilder AddAuthStandIn(this IServiceCollection services)
        => services.AddAuthentication(StandInAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, StandInAuthenticationHandler>(StandInAuthenticationHandler.SchemeName, null);
}
