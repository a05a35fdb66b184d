/*
 * Settings read by the machine-identity provider: BaseUrl and TokenPath form the token endpoint,
 * the credentials and the tenant and application IDs go into the request, TimeoutSeconds applies
 * to a self-created client, and TokenRefreshSkewSeconds sets how early a cached token is
 * refreshed.
 */
namespace Dravonix.Sdk.Core.Configuration;

public sealed class DravonixSdkOptions
{
    public const string SectionName = "Dravonix:Sdk";

    public string BaseUrl { get; set; } = string.Empty;

    public string? TenantId { get; set; }

    public string? Namespace { get; set; }

    public string? ApplicationId { get; set; }

    public string MachineClientId { get; set; } = string.Empty;

    public string MachineClientSecret { get; set; } = string.Empty;

    public string TokenPath { get; set; } = "v1/auth/api-client/authenticate";

    public int TimeoutSeconds { get; set; } = 30;

    public int MaxRetries { get; set; } = 3;

    public int RetryBaseDelayMilliseconds { get; set; } = 200;

    public int TelemetryBatchSize { get; set; } = 200;

    public int TokenRefreshSkewSeconds { get; set; } = 60;
}
