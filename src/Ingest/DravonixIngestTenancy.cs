namespace Dravonix.Sdk.Core.Ingest;

/// <summary>
/// Tenant-free ingest contract: resources and attributes must never carry tenant or environment claims.
/// </summary>
public static class DravonixIngestTenancy
{
    /// <summary>Keys that would claim tenant or environment ownership.</summary>
    public static readonly IReadOnlySet<string> ReservedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "torrozo.tenant.id",
        "tenantId",
        "tenant_id",
        "torrozo.environment",
        "environment",
        "mode"
    };

    /// <summary>
    /// Case-insensitive, so "TenantID" matches; a null key is never reserved.
    /// </summary>
    public static bool IsReserved(string key)
        => key is not null && ReservedKeys.Contains(key);

    /// <summary>
    /// Returns the first reserved key found, or null; only top-level keys are checked.
    /// </summary>
    public static string? FindReservedKey(IReadOnlyDictionary<string, object?>? resource)
    {
        if (resource is null)
        {
            return null;
        }

        foreach (var key in resource.Keys)
        {
            if (IsReserved(key))
            {
                return key;
            }
        }

        return null;
    }
}
