namespace PersonalCloud.Server.Services.Faces;

public static class FaceServiceCollectionExtensions
{
    /// <summary>
    /// Faces are found and grouped into people by the smart-media index; it and the classifier and
    /// place resolver it is built from are registered by the other parts, so nothing is left to add.
    /// </summary>
    public static IServiceCollection AddPersonalCloudFaces(this IServiceCollection services) => services;
}
