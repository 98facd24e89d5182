namespace PersonalCloud.Server.Options;

public sealed class VaultOptions
{
    /// <summary>
    /// Name of the configuration section this class is bound from.
    /// </summary>
    public const string SectionName = "Vault";
}
