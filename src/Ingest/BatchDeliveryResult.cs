using System.Text.Json.Serialization;

namespace Dravonix.Sdk.Core.Ingest;

/// <summary>SDK-local rejection for Platform acknowledgment decoding.</summary>
public sealed class SdkRejection
{
    public string Reason { get; set; } = string.Empty;

    public string? EventId { get; set; }

    public string? Detail { get; set; }
}

/// <summary>A record the Platform rejected.</summary>
public sealed class TelemetryRejection
{
    public string Reason { get; set; } = string.Empty;

    [JsonPropertyName("eventId")]
    public string? EventId { get; set; }

    public string? Detail { get; set; }
}

/// <summary>The acknowledged batch response of the tenant-free ingest path.</summary>
public sealed class TelemetryBatchResponse
{
    public int Accepted { get; set; }

    public int Dropped { get; set; }

    /// <summary>
    /// Defaults cover an absent property; a JSON null still sets null, hence the dispatcher's null
    /// checks.
    /// </summary>
    public List<string> DuplicateEventIds { get; set; } = new();

    public List<TelemetryRejection> Rejected { get; set; } = new();
}

/// <summary>
/// Acknowledged, counted delivery outcome. Drops and rejections are counted and returned.
/// </summary>
public sealed class TelemetryIngestResult
{
    /// <summary>
    /// Records handed to the dispatcher, whether or not acknowledged.
    /// </summary>
    public int Submitted { get; internal set; }

    public int Accepted { get; internal set; }

    public int Dropped { get; internal set; }

    public int Duplicates { get; internal set; }

    public int BatchesSent { get; internal set; }

    public int Retries { get; internal set; }

    /// <summary>
    /// Duplicates are not loss: Dropped 2 and three rejections give CountedLoss 5.
    /// </summary>
    public List<TelemetryRejection> Rejected { get; } = new();

    /// <summary>Records that were dropped or rejected: the counted loss.</summary>
    public int CountedLoss => Dropped + Rejected.Count;
}
