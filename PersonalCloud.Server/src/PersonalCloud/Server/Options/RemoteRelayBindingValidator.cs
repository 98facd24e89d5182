namespace PersonalCloud.Server.Options;

/// <summary>
/// An enabled relay needs an absolute http(s) RelayUrl with a host and a non-blank agent key.
/// Plain http passes here; the diagnostics report recommends HTTPS for it.
/// </summary>
public static class RemoteRelayBindingValidator
{
    public static bool IsValid(RemoteRelayOptions options) =>
        Uri.TryCreate(options.RelayUrl, UriKind.Absolute, out var relayUri)
        && (relayUri.Scheme == Uri.UriSchemeHttps || relayUri.Scheme == Uri.UriSchemeHttp)
        && !string.IsNullOrWhiteSpace(relayUri.Host)
        && !string.IsNullOrWhiteSpace(options.AgentKey);
}
