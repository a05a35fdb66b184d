/*
 * Turns a failed HTTP response into a DravonixSdkException with a stable SDK code, a readable
 * message, the status, a correlation id and an optional retry delay. Map reads the X-Request-ID
 * and Retry-After headers and pulls a platform code and message from the JSON body. It then
 * resolves the SDK code, and a platform code takes precedence over the HTTP status. Malformed or
 * unfamiliar bodies fall back to a default message built from the status and correlation id.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dravonix.Sdk.Core.Errors;

/// <summary>
/// Maps Dravonix transport and API failures into the stable SDK error taxonomy.
/// </summary>
public static class DravonixSdkErrorMapper
{
    public static DravonixSdkException Map(
        HttpStatusCode statusCode,
        string? responseBody,
        IReadOnlyDictionary<string, string>? headers = null)
    {
        // Header lookups use the given dictionary's own comparer; the transport passes a
        // case-insensitive one.
        var correlationId = ReadCorrelationId(headers);
        var retryAfter = ReadRetryAfter(headers);

        var (platformCode, message) = ExtractEnvelope(statusCode, responseBody, correlationId);

        return new DravonixSdkException(
            MapPlatformCodeToSdkCode(platformCode, statusCode),
            message,
            (int)statusCode,
            correlationId,
            retryAfter);
    }

    /// <summary>
    /// Example: a 503 whose body carries code TENANT_MISMATCH maps to TenantMismatch, which is not
    /// retryable, while a 503 with no recognised code maps to TransientFailure. Unknown or null
    /// platform codes fall through to the status switch.
    /// </summary>
    public static string MapPlatformCodeToSdkCode(string? platformCode, HttpStatusCode statusCode)
    {
        // The limit and quota codes map to ResourceLimitExceeded and ANALYTICS_QUOTA_UNAVAILABLE
        // maps to TransientFailure, the two codes DravonixSdkException treats as retryable. In the
        // status fallback, 413 counts as InvalidRequest, any unlisted 5xx such as 500 or 501 is
        // TransientFailure, and anything else, such as 418, is Unexpected.
        return platformCode switch
        {
            "AUTHENTICATION_REQUIRED" or
            "INVALID_MACHINE_CREDENTIAL" or
            "TOKEN_EXPIRED" or
            "INVALID_AUDIENCE" or
            "CLIENT_SUSPENDED" => DravonixSdkErrorCodes.AuthenticationRequired,

            "SUBSCRIPTION_NOT_ACTIVE" or
            "INSUFFICIENT_SCOPE" or
            "DELEGATION_EXPIRED" or
            "DELEGATION_REVOKED" or
            "TENANT_ACCESS_DENIED" or
            "ENTITLEMENT_EXCEEDED" => DravonixSdkErrorCodes.PermissionDenied,

            "ANALYTICS_QUOTA_UNAVAILABLE" => DravonixSdkErrorCodes.TransientFailure,
            "TENANT_MISMATCH" => DravonixSdkErrorCodes.TenantMismatch,
            "RESOURCE_LIMIT_EXCEEDED" or
            "SPENDING_LIMIT_EXCEEDED" or
            "RATE_LIMIT_EXCEEDED" or
            "ANALYTICS_QUOTA_EXCEEDED" => DravonixSdkErrorCodes.ResourceLimitExceeded,

            "IDEMPOTENCY_KEY_CONFLICT" or
            "PROVISIONING_IN_PROGRESS" or
            "PROVISIONING_CONFLICT" => DravonixSdkErrorCodes.Conflict,

            "COMPLIANCE_REVIEW_REQUIRED" or
            "PROVISIONING_FAILED" or
            "VERIFICATION_REQUIRED" => DravonixSdkErrorCodes.Conflict,

            _ => statusCode switch
            {
                HttpStatusCode.Unauthorized => DravonixSdkErrorCodes.AuthenticationRequired,
                HttpStatusCode.Forbidden => DravonixSdkErrorCodes.PermissionDenied,
                HttpStatusCode.NotFound => DravonixSdkErrorCodes.NotFound,
                HttpStatusCode.Conflict => DravonixSdkErrorCodes.Conflict,
                HttpStatusCode.RequestEntityTooLarge => DravonixSdkErrorCodes.InvalidRequest,
                HttpStatusCode.TooManyRequests => DravonixSdkErrorCodes.ResourceLimitExceeded,
                HttpStatusCode.BadRequest => DravonixSdkErrorCodes.InvalidRequest,
                HttpStatusCode.UnprocessableEntity => DravonixSdkErrorCodes.InvalidRequest,
                HttpStatusCode.ServiceUnavailable => DravonixSdkErrorCodes.TransientFailure,
                HttpStatusCode.BadGateway => DravonixSdkErrorCodes.TransientFailure,
                HttpStatusCode.GatewayTimeout => DravonixSdkErrorCodes.TransientFailure,
                _ when (int)statusCode >= 500 => DravonixSdkErrorCodes.TransientFailure,
                _ => DravonixSdkErrorCodes.Unexpected
            }
        };
    }

    /// <summary>
    /// Reads the body in priority order: first an error object's code and message, then a top-level
    /// message, detail or title, then a bare JSON string. Anything else yields no code and the
    /// default message.
    /// </summary>
    private static (string? PlatformCode, string Message) ExtractEnvelope(
        HttpStatusCode statusCode,
        string? responseBody,
        string? correlationId)
    {
        if (!string.IsNullOrWhiteSpace(responseBody))
        {
            // Malformed JSON is caught below and treated like an empty body, so mapping a failure
            // does not raise a parse error of its own.
            try
            {
                using var document = JsonDocument.Parse(responseBody);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    var root = document.RootElement;
                    // When an error object is present the legacy fields are not consulted, and a
                    // missing message there still keeps the code. Example:
                    // {"error":{"code":"TOKEN_EXPIRED"}} with 401 gives code TOKEN_EXPIRED and the
                    // 401 default message.
                    if (root.TryGetProperty("error", out var errorElement) &&
                        errorElement.ValueKind == JsonValueKind.Object)
                    {
                        var code = TryReadString(errorElement, "code");
                        var message = TryReadString(errorElement, "message");
                        return (code, message ?? DefaultMessage(statusCode, correlationId));
                    }

                    // Legacy bodies carry no platform code, so the SDK code then depends on the
                    // status alone.
                    var legacyMessage = TryReadString(root, "message") ?? TryReadString(root, "detail") ?? TryReadString(root, "title");
                    if (legacyMessage is not null)
                    {
                        return (null, legacyMessage);
                    }
                }
                else if (document.RootElement.ValueKind == JsonValueKind.String)
                {
                    var rawMessage = document.RootElement.GetString();
                    if (!string.IsNullOrWhiteSpace(rawMessage))
                    {
                        return (null, rawMessage);
                    }
                }
            }
            catch (JsonException)
            {
            }
        }

        return (null, DefaultMessage(statusCode, correlationId));
    }

    private static string DefaultMessage(HttpStatusCode statusCode, string? correlationId)
    {
        // Example: a 400 with no correlation yields "The Dravonix API returned HTTP 400.", and a
        // 502 takes the generic 5xx sentence.
        var prefix = statusCode switch
        {
            HttpStatusCode.Unauthorized => "The machine identity was not accepted by the Dravonix API.",
            HttpStatusCode.Forbidden => "The machine identity is not permitted to perform this operation.",
            HttpStatusCode.NotFound => "The requested resource was not found.",
            HttpStatusCode.Conflict => "The request conflicts with the current resource state.",
            HttpStatusCode.TooManyRequests => "The request was rate limited by the Dravonix API.",
            _ when (int)statusCode >= 500 => "The Dravonix API is temporarily unavailable.",
            _ => $"The Dravonix API returned HTTP {(int)statusCode}."
        };

        // Correlation is appended only to default messages, e.g. "The Dravonix API is temporarily
        // unavailable. (correlation abc)".
        return correlationId is null ? prefix : $"{prefix} (correlation {correlationId})";
    }

    /// <summary>
    /// Returns null when the property is absent or is not a JSON string, so numeric or object
    /// values are ignored rather than converted.
    /// </summary>
    private static string? TryReadString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static string? ReadCorrelationId(IReadOnlyDictionary<string, string>? headers)
        => headers is not null && headers.TryGetValue("X-Request-ID", out var value) ? value : null;

    /// <summary>
    /// Only the delta-seconds form is understood. "30" gives 30 seconds, while an HTTP-date, a
    /// negative number or a comma-joined multi-value yields null, which leaves the caller's own
    /// backoff in effect.
    /// </summary>
    private static TimeSpan? ReadRetryAfter(IReadOnlyDictionary<string, string>? headers)
    {
        if (headers is null || !headers.TryGetValue("Retry-After", out var value))
        {
            return null;
        }

        if (int.TryParse(value, out var seconds) && seconds >= 0)
        {
            return TimeSpan.FromSeconds(seconds);
        }

        return null;
    }
}
