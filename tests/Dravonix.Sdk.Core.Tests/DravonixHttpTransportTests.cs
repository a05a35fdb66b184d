/*
 * Tests the HTTP transport that TestSdk.Build resolves over a recording handler. The first test
 * checks how a request is shaped: the URI under the base path, query encoding, the JSON body, and
 * the bearer and tenancy headers. The second drives fixed status sequences through a counting
 * handler to check how many sends happen and which error code ends them. The third checks that an
 * unusable success body fails as Unexpected.
 */
using Microsoft.Extensions.DependencyInjection;
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Core.Transport;

namespace Dravonix.Sdk.Core.Tests;

public class DravonixHttpTransportTests
{
    /// <summary>
    /// The response below gives id as the string "42", so the equality check at the end also
    /// requires the transport to read numbers from quoted strings.
    /// </summary>
    private sealed record Device(int Id, string Name);

    [Fact]
    public async Task SendAsync_SendsAuthenticatedRequestUnderBaseUrlAndReadsTypedBody()
    {
        // TestSdk.Api answers the token request with tok-1, so the lambda only ever sees API
        // requests.
        var handler = TestSdk.Api(_ => TestSdk.Json(200, """{"id":"42","name":"pump"}"""));
        using var provider = TestSdk.Build(handler, options =>
        {
            options.TenantId = "tenant-a";
            options.Namespace = "plant";
            options.ApplicationId = "app-a";
        });
        var transport = provider.GetRequiredService<IDravonixTransport>();

        // The leading slash in "/v1/devices/7" still resolves under /base. The query value "full
        // name" is encoded as %20, and the whitespace-only "blank" value is left out of the URI.
        var device = await transport.SendAsync<Device>(new DravonixSdkRequest
        {
            Method = "PUT",
            Path = "/v1/devices/7",
            Query = new Dictionary<string, string> { ["view"] = "full name", ["blank"] = " " },
            Body = new { DisplayName = "pump" }
        });
        await transport.SendAsync(new DravonixSdkRequest { Method = "DELETE", Path = "v1/devices/7" });

        Assert.Equal(new Device(42, "pump"), device);
        // ApiRequests leaves out the token request, so index 0 is the PUT.
        var put = handler.ApiRequests[0];
        Assert.Equal("PUT", put.Method);
        Assert.Equal("https://api.test/base/v1/devices/7?view=full%20name", put.Uri.AbsoluteUri);
        // The DisplayName property must be serialized in camel case.
        Assert.Equal("""{"displayName":"pump"}""", put.Body);
        Assert.Equal("Bearer tok-1", put.Header("Authorization"));
        Assert.Equal("tenant-a", put.Header("X-Tenant-Id"));
        Assert.Equal("plant", put.Header("X-Namespace"));
        Assert.Equal("app-a", put.Header("X-Application-ID"));
        Assert.Equal("DELETE", handler.ApiRequests[1].Method);
        // A request without a Body must be sent with no content at all.
        Assert.Null(handler.ApiRequests[1].Body);
    }

    /// <summary>
    /// With MaxRetries 2, at most three sends happen. Three 503s end in TransientFailure, and 429
    /// then 200 succeeds on the second send. 400 and 408 are not retried, and 408 maps to
    /// Unexpected. A thrown HttpRequestException is retried like a 503.
    /// </summary>
    [Theory]
    [InlineData(new[] { 503, 503, 503 }, 3, DravonixSdkErrorCodes.TransientFailure)]
    [InlineData(new[] { 429, 200 }, 2, null)]
    [InlineData(new[] { 400 }, 1, DravonixSdkErrorCodes.InvalidRequest)]
    [InlineData(new[] { 408 }, 1, DravonixSdkErrorCodes.Unexpected)]
    [InlineData(new[] { 0, 0, 0 }, 3, DravonixSdkErrorCodes.TransientFailure)]
    public async Task RetryableFailures_AreSentAgainUpToMaxRetries(int[] statuses, int expectedSends, string? expectedCode)
    {
        // Status 0 stands for an unreachable host.
        var sends = 0;
        // sends++ indexes statuses, so an extra send would throw IndexOutOfRangeException. In each
        // case the array length equals the expected send count.
        var handler = TestSdk.Api(_ => statuses[sends++] switch
        {
            0 => throw new HttpRequestException("unreachable"),
            var status => TestSdk.Json(status, status == 200 ? """{"id":1,"name":"n"}""" : "")
        });
        using var provider = TestSdk.Build(handler, options => options.MaxRetries = 2);

        // The task is started here and awaited only by the branch below, which either expects
        // success or unwraps the exception code.
        var send = provider.GetRequiredService<IDravonixTransport>()
            .SendAsync<Device>(new DravonixSdkRequest { Path = "v1/devices/1" });

        if (expectedCode is null)
        {
            await send;
        }
        else
        {
            Assert.Equal(expectedCode, (await Assert.ThrowsAsync<DravonixSdkException>(() => send)).Code);
        }

        Assert.Equal(expectedSends, sends);
    }

    /// <summary>
    /// An empty body, invalid JSON and the literal null each fail to produce a Device from a 200
    /// response.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("null")]
    public async Task EmptyOrInvalidSuccessBody_IsUnexpected(string body)
    {
        using var provider = TestSdk.Build(TestSdk.Api(_ => TestSdk.Json(200, body)));

        var error = await Assert.ThrowsAsync<DravonixSdkException>(() => provider.GetRequiredService<IDravonixTransport>()
            .SendAsync<Device>(new DravonixSdkRequest { Path = "v1/devices/1" }));

        Assert.Equal(DravonixSdkErrorCodes.Unexpected, error.Code);
    }
}
