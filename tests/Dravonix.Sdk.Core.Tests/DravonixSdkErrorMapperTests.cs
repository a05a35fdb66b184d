/*
 * Checks how the error mapper turns an HTTP status and an optional JSON error body into an SDK
 * error. It covers the error code, IsRetryable, the message and its correlation id, and
 * Retry-After.
 */
using System.Net;
using Dravonix.Sdk.Core.Errors;

namespace Dravonix.Sdk.Core.Tests;

public class DravonixSdkErrorMapperTests
{
    /// <summary>
    /// A known platform code overrides the status, so RATE_LIMIT_EXCEEDED on 400 gives
    /// RESOURCE_LIMIT_EXCEEDED. An unknown code falls back to the status, so SOMETHING_NEW on 403
    /// gives PERMISSION_DENIED. Statuses 413 and 422 are invalid requests, 408 and 418 are
    /// unexpected, and 501 is transient.
    /// </summary>
    [Theory]
    [InlineData(400, "RATE_LIMIT_EXCEEDED", "RESOURCE_LIMIT_EXCEEDED")]
    [InlineData(500, "TENANT_MISMATCH", "TENANT_MISMATCH")]
    [InlineData(403, "INVALID_MACHINE_CREDENTIAL", "AUTHENTICATION_REQUIRED")]
    [InlineData(400, "PROVISIONING_IN_PROGRESS", "CONFLICT")]
    [InlineData(503, "ANALYTICS_QUOTA_UNAVAILABLE", "TRANSIENT_FAILURE")]
    [InlineData(401, "DELEGATION_REVOKED", "PERMISSION_DENIED")]
    [InlineData(403, "SOMETHING_NEW", "PERMISSION_DENIED")]
    [InlineData(401, null, "AUTHENTICATION_REQUIRED")]
    [InlineData(404, null, "NOT_FOUND")]
    [InlineData(409, null, "CONFLICT")]
    [InlineData(413, null, "INVALID_REQUEST")]
    [InlineData(422, null, "INVALID_REQUEST")]
    [InlineData(429, null, "RESOURCE_LIMIT_EXCEEDED")]
    [InlineData(408, null, "UNEXPECTED")]
    [InlineData(418, null, "UNEXPECTED")]
    [InlineData(501, null, "TRANSIENT_FAILURE")]
    public void Map_PrefersAKnownPlatformCodeThenTheStatus(int status, string? platformCode, string expectedCode)
    {
        // In the $$$ raw string, {{{ }}} interpolates while single braces stay literal JSON.
        var body = platformCode is null ? null : $$$"""{"error":{"code":"{{{platformCode}}}","message":"m"}}""";

        var error = DravonixSdkErrorMapper.Map((HttpStatusCode)status, body);

        Assert.Equal(expectedCode, error.Code);
        Assert.Equal(status, error.StatusCode);
        // IsRetryable must be true exactly when the code is TRANSIENT_FAILURE or
        // RESOURCE_LIMIT_EXCEEDED.
        Assert.Equal(expectedCode is "TRANSIENT_FAILURE" or "RESOURCE_LIMIT_EXCEEDED", error.IsRetryable);
    }

    /// <summary>
    /// The message is taken in this order: error.message, then detail before title, then title,
    /// then a bare JSON string. Otherwise a fixed 503 text with the X-Request-ID value as
    /// correlation is used.
    /// </summary>
    [Theory]
    [InlineData("""{"error":{"code":"X","message":"from error"},"message":"top"}""", "from error")]
    [InlineData("""{"detail":"from detail","title":"from title"}""", "from detail")]
    [InlineData("""{"title":"from title"}""", "from title")]
    [InlineData("\"bare string\"", "bare string")]
    [InlineData("""{"error":{"code":"X"}}""", "The Dravonix API is temporarily unavailable. (correlation req-1)")]
    [InlineData("<html>", "The Dravonix API is temporarily unavailable. (correlation req-1)")]
    public void Map_TakesTheMessageByPrecedence(string body, string expectedMessage)
    {
        var error = DravonixSdkErrorMapper.Map(HttpStatusCode.ServiceUnavailable, body, new Dictionary<string, string> { ["X-Request-ID"] = "req-1" });

        Assert.Equal(expectedMessage, error.Message);
        Assert.Equal("req-1", error.CorrelationId);
    }

    /// <summary>
    /// Only a non-negative delta in seconds is read. An HTTP date and "-5" both give a null
    /// RetryAfter.
    /// </summary>
    [Theory]
    [InlineData("120", 120)]
    [InlineData("Wed, 21 Oct 2026 07:28:00 GMT", null)]
    [InlineData("-5", null)]
    public void Map_ReadsRetryAfterInSecondsOnly(string retryAfter, int? expectedSeconds)
    {
        var error = DravonixSdkErrorMapper.Map(HttpStatusCode.TooManyRequests, null, new Dictionary<string, string> { ["Retry-After"] = retryAfter });

        Assert.Equal(expectedSeconds is null ? null : TimeSpan.FromSeconds(expectedSeconds.Value), error.RetryAfter);
    }
}
