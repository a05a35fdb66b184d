namespace Dravonix.Sdk.Core.Transport;

/// <summary>
/// A tenant-free Dravonix machine request.
/// </summary>
public sealed class DravonixSdkRequest
{
    public string Method { get; init; } = "GET";

    /// <summary>
    /// Leading slashes are trimmed so this resolves under BaseUrl's path.
    /// </summary>
    public string Path { get; init; } = string.Empty;

    public object? Body { get; init; }

    /// <summary>
    /// Blank values are skipped.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Query { get; init; }
}
