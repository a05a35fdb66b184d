/*
 * Sends SDK requests over HTTP with a bearer token, optional tenant, namespace and application
 * headers, and a JSON body. Each attempt builds a fresh request message, so the token is fetched
 * again and the body re-serialized on every try. Non-success responses become DravonixSdkException
 * through DravonixSdkErrorMapper, and retryable ones are retried with Retry-After or exponential
 * backoff until MaxRetries is used up. The typed SendAsync deserializes a successful body with
 * DravonixSdkJson.Options; the untyped one checks only the status.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dravonix.Sdk.Core.Authentication;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Errors;

namespace Dravonix.Sdk.Core.Transport;

/// <summary>
/// Shared .NET HTTP transport for Dravonix machine APIs.
/// It adds machine authentication and retries retryable failures up to the configured limit.
/// </summary>
public sealed class DravonixHttpTransport : IDravonixTransport, IDisposable
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when this class created the client, so Dispose leaves a caller-supplied client
    /// alone.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly IDravonixAccessTokenProvider _tokenProvider;
    private readonly DravonixSdkOptions _options;
    private readonly ILogger<DravonixHttpTransport> _logger;

    public DravonixHttpTransport(
        IOptions<DravonixSdkOptions> options,
        IDravonixAccessTokenProvider tokenProvider,
        ILogger<DravonixHttpTransport> logger,
        HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(tokenProvider);
        ArgumentNullException.ThrowIfNull(logger);

        _options = options.Value;
        _tokenProvider = tokenProvider;
        _logger = logger;

        if (httpClient is not null)
        {
            _httpClient = httpClient;
            _ownsHttpClient = false;
        }
        else
        {
            // The trailing slash makes relative paths resolve beneath the base: with a base ending
            // in /api, path v1/ingest lands under /api/ instead of replacing the api segment. The
            // timeout is at least one second, so 0 or a negative setting becomes 1.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(EnsureTrailingSlash(_options.BaseUrl)),
                Timeout = TimeSpan.FromSeconds(Math.Max(1, _options.TimeoutSeconds))
            };
            _ownsHttpClient = true;
        }
    }

    public async Task<TResponse> SendAsync<TResponse>(
        DravonixSdkRequest request,
        CancellationToken cancellationToken = default)
    {
        // SendCoreAsync returns only success responses, and this using disposes the response once
        // its body is read.
        using var response = await SendCoreAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(body))
        {
            throw new DravonixSdkException(
                DravonixSdkErrorCodes.Unexpected,
                $"The Dravonix API returned an empty response for {request.Method} {request.Path}.");
        }

        try
        {
            var value = System.Text.Json.JsonSerializer.Deserialize<TResponse>(body, DravonixSdkJson.Options);
            // A literal null body deserializes to null for a reference type and is rejected here.
            // This exception is not a JsonException, so the catch below does not rewrap it.
            if (value is null)
            {
                throw new DravonixSdkException(
                    DravonixSdkErrorCodes.Unexpected,
                    $"The Dravonix API response could not be deserialized for {request.Method} {request.Path}.");
            }

            return value;
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new DravonixSdkException(
                DravonixSdkErrorCodes.Unexpected,
                $"The Dravonix API response was not valid for {request.Method} {request.Path}.",
                innerException: ex);
        }
    }

    /// <summary>
    /// Disposes the response without reading it, so only the status decides success.
    /// </summary>
    public async Task SendAsync(DravonixSdkRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await SendCoreAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendCoreAsync(
        DravonixSdkRequest request,
        CancellationToken cancellationToken)
    {
        var attempt = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            attempt++;

            // A request message cannot be sent twice, so it is rebuilt on each loop pass and
            // disposed when that pass ends.
            using var message = await BuildRequestMessageAsync(request).ConfigureAwait(false);

            HttpResponseMessage response;
            // An HttpRequestException is retried within the budget. A TaskCanceledException while
            // the caller's token is not cancelled is treated as the client timeout and is thrown
            // at once as TransientFailure without retry. A cancelled caller token lets the
            // cancellation propagate.
            try
            {
                response = await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                if (!ShouldRetryTransient(attempt, null))
                {
                    throw new DravonixSdkException(
                        DravonixSdkErrorCodes.TransientFailure,
                        $"The Dravonix API could not be reached for {request.Method} {request.Path}.",
                        innerException: ex);
                }

                _logger.LogWarning(ex, "Transient transport failure on attempt {Attempt} for {Path}.", attempt, request.Path);
                await DelayForAttemptAsync(attempt, null, cancellationToken).ConfigureAwait(false);
                continue;
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                throw new DravonixSdkException(
                    DravonixSdkErrorCodes.TransientFailure,
                    $"The request to {request.Method} {request.Path} timed out.",
                    innerException: ex);
            }

            if (response.IsSuccessStatusCode)
            {
                return response;
            }

            // The error body is read before the response is disposed, so the mapper can extract
            // the platform code and message.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var headers = ReadHeaders(response);
            var error = DravonixSdkErrorMapper.Map(response.StatusCode, responseBody, headers);
            response.Dispose();

            // Example with MaxRetries 2: errors on attempts 1 and 2 may be retried and the third
            // attempt's error is thrown, so there are at most three sends.
            if (error.IsRetryable && ShouldRetryTransient(attempt, error))
            {
                _logger.LogWarning(
                    "Retryable SDK failure {Code} on attempt {Attempt} for {Path}.",
                    error.Code,
                    attempt,
                    request.Path);
                await DelayForAttemptAsync(attempt, error, cancellationToken).ConfigureAwait(false);
                continue;
            }

            throw error;
        }
    }

    private async Task<HttpRequestMessage> BuildRequestMessageAsync(DravonixSdkRequest request)
    {
        var accessToken = await _tokenProvider.GetAccessTokenAsync().ConfigureAwait(false);

        // The leading slash is stripped so the path stays relative to the base address rather than
        // replacing its path.
        var relativePath = request.Path.TrimStart('/');
        if (request.Query is { Count: > 0 })
        {
            // Pairs with blank values are skipped, and keys and values are percent-encoded; if
            // every value is blank no question mark is added. Example: a = "1 2" and b = "" give
            // ?a=1%202.
            var queryString = string.Join(
                "&",
                request.Query
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                    .Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));
            if (queryString.Length > 0)
            {
                relativePath += "?" + queryString;
            }
        }

        var message = new HttpRequestMessage(new HttpMethod(request.Method), relativePath);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (!string.IsNullOrWhiteSpace(_options.TenantId))
        {
            message.Headers.Add("X-Tenant-Id", _options.TenantId);
        }
        if (!string.IsNullOrWhiteSpace(_options.Namespace))
        {
            message.Headers.Add("X-Namespace", _options.Namespace);
        }
        if (!string.IsNullOrWhiteSpace(_options.ApplicationId))
        {
            message.Headers.Add("X-Application-ID", _options.ApplicationId);
        }

        if (request.Body is not null)
        {
            message.Content = JsonContent.Create(request.Body, options: DravonixSdkJson.Options);
        }

        return message;
    }

    private bool ShouldRetryTransient(int attempt, DravonixSdkException? error)
    {
        // attempt is 1-based and a negative MaxRetries counts as 0, so attempt 1 is retried only
        // when MaxRetries is at least 1.
        if (attempt > Math.Max(0, _options.MaxRetries))
        {
            return false;
        }

        if (error is null)
        {
            return true;
        }

        return error.IsRetryable;
    }

    private async Task DelayForAttemptAsync(
        int attempt,
        DravonixSdkException? error,
        CancellationToken cancellationToken)
    {
        // Uses Retry-After when the server gave one, else base times 2^(attempt-1): a 500 ms base
        // waits 500, 1000 and 2000 ms. Network failures pass no error, so they always use the
        // backoff.
        var delay = error?.RetryAfter ?? TimeSpan.FromMilliseconds(
            _options.RetryBaseDelayMilliseconds * Math.Pow(2, attempt - 1));
        if (delay > TimeSpan.Zero)
        {
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only response headers are collected, not content headers. Repeated values are joined with
    /// commas, and keys compare case-insensitively, so the mapper finds X-Request-ID and
    /// Retry-After in any casing.
    /// </summary>
    private static Dictionary<string, string> ReadHeaders(HttpResponseMessage response)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var header in response.Headers)
        {
            headers[header.Key] = string.Join(",", header.Value);
        }

        return headers;
    }

    private static string EnsureTrailingSlash(string value)
        => value.EndsWith("/", StringComparison.Ordinal) ? value : value + "/";

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }
}
