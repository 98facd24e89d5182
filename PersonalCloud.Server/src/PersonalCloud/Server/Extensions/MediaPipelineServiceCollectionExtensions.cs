using PersonalCloud.Server.Services;

namespace Microsoft.Extensions.DependencyInjection;

public static class MediaPipelineServiceCollectionExtensions
{
    /// <summary>
    /// Registers the media pipeline parts that no other registration provides: response compression
    /// (the pipeline calls UseResponseCompression) and the image classifier and offline place
    /// resolver that SmartMediaIndexService is built from.
    /// </summary>
    public static IServiceCollection AddMediaPipelineServices(this IServiceCollection services)
    {
        services.AddResponseCompression();
        services.AddSingleton<LocalImageClassifier>();
        services.AddSingleton<OfflinePlaceResolver>();
        return services;
    }
}
