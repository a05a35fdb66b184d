/*
 * Tests machine-identity token acquisition. It covers the credential POST and its headers, reuse
 * of a token until its expiry minus the refresh skew, expiry offsets under a non-UTC local zone,
 * one shared acquisition for concurrent callers, and the error codes for failed acquisitions. Most
 * cases resolve the provider through TestSdk.Build, and the last one constructs it directly.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Dravonix.Sdk.Core.Authentication;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Core.Transport;

namespace Dravonix.Sdk.Core.Tests;

public class MachineIdentityAccessTokenProviderTests
{
    [Fact]
    public async Task FirstRequest_PostsCredentialsUnderBasePathAndSendsTheTokenAsBearer()
    {
        // Status 204 with an empty body lets the API call succeed without any typed result.
        var handler = TestSdk.Api(_ => TestSdk.Json(204, ""));
        using var provider = TestSdk.Build(handler, options =>
        {
            options.TenantId = "tenant-a";
            options.ApplicationId = "app-a";
        });

        // A single send first triggers the token POST, so Requests[0] is the token request and
        // Requests[1] the API call.
        await provider.GetRequiredService<IDravonixTransport>().SendAsync(new DravonixSdkRequest { Path = "ping" });

        var token = handler.Requests[0];
        Assert.Equal("POST", token.Method);
        Assert.Equal("https://api.test/base/v1/auth/api-client/authenticate", token.Uri.ToString());
        using var credentials = JsonDocument.Parse(token.Body!);
        Assert.Equal("client", credentials.RootElement.GetProperty("clientId").GetString());
        Assert.Equal("secret", credentials.RootElement.GetProperty("clientSecret").GetString());
        // The header is written here as X-Tenant-ID. Header() ignores case, so the spelling does
        // not matter to the check.
        Assert.Equal("tenant-a", token.Header("X-Tenant-ID"));
        Assert.Equal("app-a", token.Header("X-Application-ID"));
        Assert.Equal("Bearer tok-1", handler.Requests[1].Header("Authorization"));
    }

    /// <summary>
    /// With a 60-second skew, a token that expires in 3600 seconds is reused. One that expires in
    /// 30 seconds is already inside the skew, because now+30-60 is in the past, so the second call
    /// acquires again.
    /// </summary>
    [Theory]
    [InlineData(3600, 1)]
    [InlineData(30, 2)]
    public async Task Token_IsReusedUntilExpiryLessSkew(int lifetimeSeconds, int expectedAcquisitions)
    {
        // A plain RecordingHandler answers every request with a token, so Requests counts only
        // acquisitions.
        var handler = new RecordingHandler(_ => TestSdk.Token("tok", DateTimeOffset.UtcNow.AddSeconds(lifetimeSeconds)));
        using var provider = TestSdk.Build(handler, options => options.TokenRefreshSkewSeconds = 60);
        var tokens = provider.GetRequiredService<IDravonixAccessTokenProvider>();

        await tokens.GetAccessTokenAsync();
        await tokens.GetAccessTokenAsync();

        Assert.Equal(expectedAcquisitions, handler.Requests.Count);
    }

    [Fact]
    public async Task ExpiryWithAnOffset_IsHonouredOutsideUtc()
    {
        // The expiry is 30 seconds away but written with a +02:00 offset, so it must be compared
        // as an instant and still fall inside the default skew.
        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(30).ToOffset(TimeSpan.FromHours(2));
        var handler = new RecordingHandler(_ => TestSdk.Json(200, $$"""{"token":"tok","expiresAt":"{{expiresAt:O}}"}"""));
        using var provider = TestSdk.Build(handler);
        var tokens = provider.GetRequiredService<IDravonixAccessTokenProvider>();
        var zone = Environment.GetEnvironmentVariable("TZ");
        // Where the runtime reads TZ, this moves the local zone, and ClearCachedData makes
        // TimeZoneInfo pick up the change. The finally block restores both.
        Environment.SetEnvironmentVariable("TZ", "Etc/GMT-10");
        TimeZoneInfo.ClearCachedData();
        try
        {
            await tokens.GetAccessTokenAsync();
            await tokens.GetAccessTokenAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }

        Assert.Equal(2, handler.Requests.Count);
    }

    [Fact]
    public async Task ConcurrentCallers_ShareOneAcquisition()
    {
        var release = new TaskCompletionSource();
        var handler = TestSdk.Api(_ => TestSdk.Json(204, ""));
        // Gate holds every response until release completes, so the first acquisition stays
        // pending while the other callers arrive.
        handler.Gate = release.Task;
        using var provider = TestSdk.Build(handler);
        var tokens = provider.GetRequiredService<IDravonixAccessTokenProvider>();

        var callers = Enumerable.Range(0, 5).Select(_ => Task.Run(() => tokens.GetAccessTokenAsync())).ToArray();
        // The delay gives all five callers time to reach the provider before the single response
        // is released.
        await Task.Delay(100);
        release.SetResult();

        Assert.All(await Task.WhenAll(callers), token => Assert.Equal("tok-1", token));
        // Exactly one request was made, so all five callers shared the one token acquisition.
        Assert.Single(handler.Requests);
    }

    /// <summary>
    /// An empty client id gives AuthenticationRequired, and an empty base URL gives Unexpected. A
    /// 400 carrying INVALID_MACHINE_CREDENTIAL gives AuthenticationRequired, and a 200 without a
    /// token gives Unexpected.
    /// </summary>
    [Theory]
    [InlineData("", TestSdk.BaseUrl, 200, """{"token":"t"}""", DravonixSdkErrorCodes.AuthenticationRequired)]
    [InlineData("client", "", 200, """{"token":"t"}""", DravonixSdkErrorCodes.Unexpected)]
    [InlineData("client", TestSdk.BaseUrl, 400, """{"error":{"code":"INVALID_MACHINE_CREDENTIAL"}}""", DravonixSdkErrorCodes.AuthenticationRequired)]
    [InlineData("client", TestSdk.BaseUrl, 200, """{"tokenType":"Bearer"}""", DravonixSdkErrorCodes.Unexpected)]
    public async Task Acquisition_FailsWithStableCodes(string clientId, string baseUrl, int status, string body, string expectedCode)
    {
        var handler = new RecordingHandler(_ => TestSdk.Json(status, body));
        // The provider is built directly from options, a null logger and an HttpClient with no
        // BaseAddress, bypassing TestSdk's defaults.
        using var tokens = new MachineIdentityAccessTokenProvider(
            Options.Create(new DravonixSdkOptions { BaseUrl = baseUrl, MachineClientId = clientId, MachineClientSecret = "secret" }),
            NullLogger<MachineIdentityAccessTokenProvider>.Instance,
            new HttpClient(handler));

        var error = await Assert.ThrowsAsync<DravonixSdkException>(() => tokens.GetAccessTokenAsync());

        Assert.Equal(expectedCode, error.Code);
    }
}
