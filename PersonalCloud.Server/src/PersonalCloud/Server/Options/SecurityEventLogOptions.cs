namespace PersonalCloud.Server.Options;

public sealed class SecurityEventLogOptions
{
    /// <summary>
    /// Name of the configuration section this class is bound from.
    /// </summary>
    public const string SectionName = "SecurityEventLog";
}
