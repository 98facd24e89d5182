using PersonalCloud.Server.Options;

namespace PersonalCloud.Server;

public static class AccessTokenResolver
{
    private const string EnvironmentVariable = "PHONETOPC_ACCESS_TOKEN";
    private const string DefaultTokenPath = "access-token";

    /// <summary>
    /// The access tokens the server accepts: the PHONETOPC_ACCESS_TOKEN environment variable and
    /// each non-empty line of the file at AccessTokenPath ("access-token" beside the program when
    /// unset). A missing or unreadable file adds none.
    /// </summary>
    public static IReadOnlyList<string> Resolve(PersonalCloudOptions options)
    {
        var tokens = new List<string>();
        var fromEnvironment = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            tokens.Add(fromEnvironment.Trim());
        }

        var tokenPath = Path.GetFullPath(string.IsNullOrWhiteSpace(options.AccessTokenPath) ? DefaultTokenPath : options.AccessTokenPath, AppContext.BaseDirectory);
        try
        {
            if (File.Exists(tokenPath))
            {
                tokens.AddRange(File.ReadAllLines(tokenPath).Select(line => line.Trim()).Where(line => line.Length > 0));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return tokens.Distinct(StringComparer.Ordinal).ToArray();
    }
}
