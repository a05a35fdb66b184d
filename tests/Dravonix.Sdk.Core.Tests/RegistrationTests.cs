/*
 * Checks the container that AddDravonixSdkCore builds: which implementations it resolves, when a
 * blank base URL is rejected, and that a supplied token provider replaces machine identity.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Dravonix.Sdk.Core.Authentication;
using Dravonix.Sdk.Core.Ingest;
using Dravonix.Sdk.Core.Transport;

namespace Dravonix.Sdk.Core.Tests;

public class RegistrationTests
{
    [Fact]
    public void AddDravonixSdkCore_ResolvesMachineIdentityTransportAndDispatcher()
    {
        using var provider = TestSdk.Build(TestSdk.Api(_ => TestSdk.Json(200, "{}")));

        Assert.IsType<MachineIdentityAccessTokenProvider>(provider.GetRequiredService<IDravonixAccessTokenProvider>());
        Assert.IsType<DravonixHttpTransport>(provider.GetRequiredService<IDravonixTransport>());
        Assert.NotNull(provider.GetRequiredService<TelemetryBatchDispatcher>());
    }

    [Fact]
    public void BlankBaseUrl_FailsWhenOptionsAreFirstRead()
    {
        var services = new ServiceCollection().AddLogging();
        // A whitespace-only BaseUrl passes registration and BuildServiceProvider. It fails with
        // OptionsValidationException only when resolving the transport first reads the options.
        services.AddDravonixSdkCore(options => options.BaseUrl = " ");
        using var provider = services.BuildServiceProvider();

        Assert.Throws<OptionsValidationException>(() => provider.GetRequiredService<IDravonixTransport>());
    }

    [Fact]
    public async Task PreIssuedProvider_WinsAndIsTheBearerOfEachRequest()
    {
        var calls = 0;
        // calls increases on each token request, so each bearer value shows which call supplied
        // it.
        var preIssued = new PreIssuedAccessTokenProvider(_ => Task.FromResult($"issued-{++calls}"));
        var handler = TestSdk.Api(_ => TestSdk.Json(204, ""));
        using var provider = TestSdk.Build(handler, tokenProvider: preIssued);
        var transport = provider.GetRequiredService<IDravonixTransport>();

        await transport.SendAsync(new DravonixSdkRequest { Path = "ping" });
        await transport.SendAsync(new DravonixSdkRequest { Path = "ping" });

        Assert.Same(preIssued, provider.GetRequiredService<IDravonixAccessTokenProvider>());
        // The two different tokens show that the transport asks the provider for a token on every
        // request instead of keeping the first one.
        Assert.Equal(["Bearer issued-1", "Bearer issued-2"], handler.Requests.Select(r => r.Header("Authorization")));
    }
}
