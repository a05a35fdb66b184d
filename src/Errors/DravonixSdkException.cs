namespace Dravonix.Sdk.Core.Errors;

/// <summary>
/// Structured Dravonix SDK failure raised when the Dravonix API or transport cannot fulfill a request.
/// </summary>
public sealed class DravonixSdkException(
    string code,
    string message,
    int statusCode = 0,
    string? correlationId = null,
    TimeSpan? retryAfter = null,
    Exception? innerException = null) : Exception(message, innerException)
{
    public string Code { get; } = code;

    /// <summary>
    /// Zero when there is no HTTP error response.
    /// </summary>
    public int StatusCode { get; } = statusCode;

    public string? CorrelationId { get; } = correlationId;

    public TimeSpan? RetryAfter { get; } = retryAfter;

    /// <summary>
    /// Retry in both the transport and the dispatcher depends only on this; adding a code here
    /// changes both.
    /// </summary>
    public bool IsRetryable => Code is DravonixSdkErrorCodes.TransientFailure or DravonixSdkErrorCodes.ResourceLimitExceeded;
}
