/*
 * Checks which top-level keys the ingest tenancy rules reserve, and how the first reserved key in
 * a resource is found.
 */
using Dravonix.Sdk.Core.Ingest;

namespace Dravonix.Sdk.Core.Tests;

public class DravonixIngestTenancyTests
{
    /// <summary>
    /// Matching ignores case ("TenantID" is reserved), "tenant" is not reserved, and a null key
    /// gives false instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("TenantID", true)]
    [InlineData("mode", true)]
    [InlineData("tenant", false)]
    [InlineData(null, false)]
    public void IsReserved_MatchesReservedKeysIgnoringCase(string? key, bool expected)
    {
        Assert.Equal(expected, DravonixIngestTenancy.IsReserved(key!));
    }

    [Fact]
    public void FindReservedKey_ReturnsTheFirstReservedTopLevelKey()
    {
        // The nested tenant_id under attributes is not reported, so only top-level keys are
        // checked. The expected "Environment" relies on insertion order, because it comes before
        // "mode".
        var resource = new Dictionary<string, object?>
        {
            ["name"] = "pump",
            ["attributes"] = new Dictionary<string, object?> { ["tenant_id"] = "t" },
            ["Environment"] = "prod",
            ["mode"] = "live"
        };

        Assert.Equal("Environment", DravonixIngestTenancy.FindReservedKey(resource));
        Assert.Null(DravonixIngestTenancy.FindReservedKey(new Dictionary<string, object?> { ["name"] = "pump" }));
        Assert.Null(DravonixIngestTenancy.FindReservedKey(null));
    }
}
