/*
 * Registers the SDK core: caller-configured options that must have a non-blank BaseUrl, then a
 * singleton token provider, HTTP transport and batch dispatcher. The TryAdd calls keep any earlier
 * registration of the same service, so a caller can register its own transport or provider first.
 * The second overload runs the first and then replaces the token provider with the given instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Dravonix.Sdk.Core.Authentication;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Ingest;
using Dravonix.Sdk.Core.Transport;

namespace Dravonix.Sdk.Core;

/// <summary>
/// Dependency-injection registration for the Dravonix machine SDK core.
/// </summary>
public static class DravonixSdkServiceCollectionExtensions
{
    public static IServiceCollection AddDravonixSdkCore(
        this IServiceCollection services,
        Action<DravonixSdkOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        // The BaseUrl check runs when the options value is first resolved, not here, so a blank
        // BaseUrl fails at resolution time.
        services.AddOptions<DravonixSdkOptions>()
            .Configure(configure)
            .Validate(options => !string.IsNullOrWhiteSpace(options.BaseUrl), "Dravonix SDK BaseUrl is required.");

        services.TryAddSingleton<IDravonixAccessTokenProvider, MachineIdentityAccessTokenProvider>();
        services.TryAddSingleton<IDravonixTransport, DravonixHttpTransport>();
        // A factory is used because the dispatcher takes the plain options object, so the IOptions
        // wrapper is unwrapped here.
        services.TryAddSingleton(sp => new TelemetryBatchDispatcher(
            sp.GetRequiredService<IDravonixTransport>(),
            sp.GetRequiredService<IOptions<DravonixSdkOptions>>().Value,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<TelemetryBatchDispatcher>>()));

        return services;
    }

    /// <summary>
    /// Registers the SDK core with a caller-provided access token provider.
    /// </summary>
    public static IServiceCollection AddDravonixSdkCore(
        this IServiceCollection services,
        Action<DravonixSdkOptions> configure,
        IDravonixAccessTokenProvider tokenProvider)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);
        ArgumentNullException.ThrowIfNull(tokenProvider);

        AddDravonixSdkCore(services, configure);
        // Removes the machine identity provider added by the first overload, and any earlier one,
        // so the instance below is the only registration.
        services.RemoveAll<IDravonixAccessTokenProvider>();
        services.AddSingleton(tokenProvider);
        return services;
    }
}
