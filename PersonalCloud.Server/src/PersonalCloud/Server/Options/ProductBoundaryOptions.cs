namespace PersonalCloud.Server.Options;

public sealed class ProductBoundaryOptions
{
    /// <summary>
    /// Name of the configuration section this class is bound from.
    /// </summary>
    public const string SectionName = "ProductBoundary";
}
