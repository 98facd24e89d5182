namespace PersonalCloud.Server.Services;

/// <summary>
/// How long a public share page keeps its previews before the page strips them.
/// </summary>
public static class PublicPreviewPolicy
{
    public static readonly TimeSpan MaximumDuration = TimeSpan.FromSeconds(120);
}
