using System.Reflection;

namespace PersonalCloud.Server;

public static class ServerInfo
{
    /// <summary>
    /// The server assembly's informational version without build metadata (the part after '+').
    /// </summary>
    public static string Version { get; } =
        (typeof(ServerInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0")
            .Split('+')[0];
}
