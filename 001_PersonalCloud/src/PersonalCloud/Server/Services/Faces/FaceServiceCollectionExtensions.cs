using Microsoft.Extensions.DependencyInjection.Extensions;

namespace PersonalCloud.Server.Services.Faces;

public static class FaceServiceCollectionExtensions
{
    /// <summary>
    /// Faces are found and grouped into people by the smart-media index, which also needs the
    /// image classifier and the offline place resolver.
    /// </summary>
    public static IServiceCollection AddPersonalCloudFaces(this IServiceCollection services)
    {
        services.TryAddSingleton<LocalImageClassifier>();
        services.TryAddSingleton<OfflinePlaceResolver>();
        services.TryAddSingleton<SmartMediaIndexService>();
        return services;
    }
}
