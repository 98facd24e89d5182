using System.Net;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using PersonalCloud.Server.Options;
using PersonalCloud.Server.Services;

namespace PersonalCloud.Server.Authentication;

public static class PersonalCloudAuthenticationExtensions
{
    private const string SchemeName = "PersonalCloudApiKey";

    /// <summary>
    /// A request with a valid API key or claim-token bearer token is authenticated. It carries
    /// PairingStateService.DeviceRole when its X-PhoneToPC-Client-Id names a paired, not revoked device,
    /// and PairingStateService.ComputerRole when it comes from this machine.
    /// </summary>
    public static IServiceCollection AddPersonalCloudAuthentication(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddAuthentication(SchemeName)
            .AddScheme<AuthenticationSchemeOptions, PersonalCloudAuthenticationHandler>(SchemeName, null);
        services.AddAuthorization();
        return services;
    }
}

internal sealed class PersonalCloudAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> schemeOptions,
    ILoggerFactory loggerFactory,
    UrlEncoder encoder,
    IConfiguration configuration,
    PairingStateService pairings,
    PairingTokenService tokens)
    : AuthenticationHandler<AuthenticationSchemeOptions>(schemeOptions, loggerFactory, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var options = configuration.GetSection("PersonalCloud").Get<PersonalCloudOptions>() ?? new PersonalCloudOptions();
        var providedKey = Request.Headers["X-Api-Key"].ToString();
        if (string.IsNullOrWhiteSpace(providedKey) && options.AllowApiKeyInQuery)
        {
            providedKey = Request.Query["apiKey"].ToString();
        }

        // A bearer token from claim-token stands for the key; the key middleware has already set its
        // device as the client id.
        if (!ApiAuthFailureTracker.IsValidApiKey(options.ApiKey, providedKey) && tokens.GetBearerDeviceId(Request) is null)
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var claims = new List<Claim> { new(ClaimTypes.Name, "api-key") };
        var clientId = Request.Headers["X-PhoneToPC-Client-Id"].ToString().Trim();
        if (clientId.Length > 0 && pairings.List(options).Any(device =>
                device.RevokedAtUtc is null && string.Equals(device.DeviceId, clientId, StringComparison.OrdinalIgnoreCase)))
        {
            claims.Add(new Claim(ClaimTypes.Role, PairingStateService.DeviceRole));
        }

        // A request with no remote address (in-process host) did not come over a network either.
        if (Context.Connection.RemoteIpAddress is not { } address || IPAddress.IsLoopback(address))
        {
            claims.Add(new Claim(ClaimTypes.Role, PairingStateService.ComputerRole));
        }

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name)));
    }
}
