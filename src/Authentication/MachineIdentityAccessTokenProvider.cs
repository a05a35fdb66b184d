/*
 * Obtains access tokens by posting the configured machine client credentials to a token endpoint,
 * then caches the returned token until shortly before it expires. GetAccessTokenAsync checks the
 * cache first, then runs refreshes one at a time through a one-slot semaphore and calls
 * AcquireTokenAsync. AcquireTokenAsync builds the request, turns transport and HTTP failures into
 * DravonixSdkException, and stores the new token with its UTC expiry. The two cache fields are
 * shared by every caller of an instance and are written only while the lock is held. Dispose
 * releases the semaphore, and also the HttpClient when the constructor created it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Errors;

namespace Dravonix.Sdk.Core.Authentication;

public sealed class MachineIdentityAccessTokenProvider : IDravonixAccessTokenProvider, IDisposable
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the client, so Dispose leaves a caller-supplied
    /// client alone.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly ILogger<MachineIdentityAccessTokenProvider> _logger;
    private readonly DravonixSdkOptions _options;
    /// <summary>
    /// Lets one refresh run at a time, so concurrent callers that find a stale cache wait here
    /// instead of each requesting a token.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private string? _cachedToken;
    /// <summary>
    /// Starts at MinValue so no token counts as usable until AcquireTokenAsync has stored one.
    /// </summary>
    private DateTimeOffset _cachedTokenExpiresAt = DateTimeOffset.MinValue;

    public MachineIdentityAccessTokenProvider(
        IOptions<DravonixSdkOptions> options,
        ILogger<MachineIdentityAccessTokenProvider> logger,
        HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        _options = options.Value;
        _logger = logger;

        if (httpClient is not null)
        {
            _httpClient = httpClient;
            _ownsHttpClient = false;
            return;
        }

        // The configured timeout is applied only to this self-created client; a supplied client
        // keeps its own settings.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(_options.TimeoutSeconds)
        };

        _ownsHttpClient = true;
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // Fast path that skips the lock while the cached token is still fresh.
        if (IsTokenUsable())
        {
            return _cachedToken!;
        }

        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Checked again after taking the lock, because a caller that held it meanwhile may
            // already have stored a fresh token.
            if (IsTokenUsable())
            {
                return _cachedToken!;
            }

            return await AcquireTokenAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private bool IsTokenUsable()
    {
        // The token counts as stale TokenRefreshSkewSeconds before its expiry: with expiry
        // 12:00:00 UTC and the default 60, refreshing starts at 11:59:00.
        return _cachedToken is not null
            && DateTimeOffset.UtcNow < _cachedTokenExpiresAt.AddSeconds(-_options.TokenRefreshSkewSeconds);
    }

    private async Task<string> AcquireTokenAsync(CancellationToken cancellationToken)
    {
        // Configuration is checked on each acquisition rather than in the constructor, so a
        // misconfigured provider fails only when a token is first needed.
        if (string.IsNullOrWhiteSpace(_options.BaseUrl))
        {
            throw new DravonixSdkException(
                DravonixSdkErrorCodes.Unexpected,
                "Dravonix SDK machine identity is not configured: BaseUrl is required.");
        }

        if (string.IsNullOrWhiteSpace(_options.MachineClientId)
            || string.IsNullOrWhiteSpace(_options.MachineClientSecret))
        {
            throw new DravonixSdkException(
                DravonixSdkErrorCodes.AuthenticationRequired,
                "Dravonix SDK machine identity is not configured: MachineClientId and MachineClientSecret are required.");
        }

        // The trailing slash makes Uri resolution put TokenPath under the base path; without it, a
        // base path ending in "/api" would lose its "api" segment. Trimming TokenPath's leading
        // slash likewise stops it resolving from the host root.
        var baseUri = new Uri(EnsureTrailingSlash(_options.BaseUrl));
        var tokenUri = new Uri(baseUri, _options.TokenPath.TrimStart('/'));

        using var request = new HttpRequestMessage(HttpMethod.Post, tokenUri)
        {
            Content = JsonContent.Create(new MachineCredentialRequest
            {
                ClientId = _options.MachineClientId,
                ClientSecret = _options.MachineClientSecret
            })
        };

        // Tenant and application headers are sent only when set; blank values are left out.
        if (!string.IsNullOrWhiteSpace(_options.TenantId))
        {
            request.Headers.Add("X-Tenant-ID", _options.TenantId);
        }

        if (!string.IsNullOrWhiteSpace(_options.ApplicationId))
        {
            request.Headers.Add("X-Application-ID", _options.ApplicationId);
        }

        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Network-level failures become TransientFailure, with the original exception kept as
            // the inner exception.
            throw new DravonixSdkException(
                DravonixSdkErrorCodes.TransientFailure,
                "The Dravonix machine-identity endpoint could not be reached.",
                innerException: ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, meaning the HttpClient
            // timeout fired; a cancellation by the caller propagates unchanged as
            // TaskCanceledException.
            throw new DravonixSdkException(
                DravonixSdkErrorCodes.TransientFailure,
                "The Dravonix machine-identity request timed out.",
                innerException: ex);
        }

        using (response)
        {
            // The body is read before the status check so that the error mapper can use it.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // Only the numeric status is logged, never the response body.
                _logger.LogWarning(
                    "Machine-identity token acquisition failed with status {StatusCode}.",
                    (int)response.StatusCode);

                // DravonixSdkErrorMapper builds the thrown exception from the status, body and
                // headers.
                throw DravonixSdkErrorMapper.Map(response.StatusCode, body, ReadHeaders(response));
            }

            var credentialResponse = Deserialize<MachineCredentialResponse>(body);
            // Covers malformed JSON (Deserialize returns null), a literal null body, and a token
            // field that is missing or blank.
            if (credentialResponse is null || string.IsNullOrWhiteSpace(credentialResponse.Token))
            {
                // The status here is always a success code, so this gives Unexpected for 200 and
                // defers to the mapper for other 2xx codes.
                throw new DravonixSdkException(
                    HttpStatusCodeToSdkCode(response.StatusCode),
                    "The Dravonix machine-identity endpoint returned no access token.");
            }

            _cachedToken = credentialResponse.Token;
            // A missing expiresAt deserializes to default, so a 5-minute lifetime is assumed. A value
            // with an offset arrives as local time and is converted; one without is treated as UTC.
            _cachedTokenExpiresAt = credentialResponse.ExpiresAt == default
                ? DateTimeOffset.UtcNow.AddMinutes(5)
                : credentialResponse.ExpiresAt.Kind == DateTimeKind.Local
                    ? new DateTimeOffset(credentialResponse.ExpiresAt.ToUniversalTime())
                    : new DateTimeOffset(DateTime.SpecifyKind(credentialResponse.ExpiresAt, DateTimeKind.Utc));

            return _cachedToken;
        }
    }

    /// <summary>
    /// Called only for successful responses that lack a token: 200 maps to Unexpected, and any
    /// other status goes to MapPlatformCodeToSdkCode with no platform code.
    /// </summary>
    private static string HttpStatusCodeToSdkCode(HttpStatusCode statusCode)
    {
        return statusCode switch
        {
            HttpStatusCode.OK => DravonixSdkErrorCodes.Unexpected,
            _ => DravonixSdkErrorMapper.MapPlatformCodeToSdkCode(null, statusCode)
        };
    }

    private static Dictionary<string, string> ReadHeaders(HttpResponseMessage response)
    {
        // Keys compare case-insensitively, and repeated header values are joined with commas, so
        // two values "a" and "b" become "a,b". Only response headers are collected, not content
        // headers.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var header in response.Headers)
        {
            headers[header.Key] = string.Join(",", header.Value);
        }

        return headers;
    }

    /// <summary>
    /// Catches only JsonException and returns default, so a malformed body is reported as a missing
    /// token rather than a parse error.
    /// </summary>
    private static T? Deserialize<T>(string body)
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(body, DravonixSdkJson.Options);
        }
        catch (System.Text.Json.JsonException)
        {
            return default;
        }
    }

    private static string EnsureTrailingSlash(string value)
    {
        return value.EndsWith("/", StringComparison.Ordinal) ? value : value + "/";
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }

        _refreshLock.Dispose();
    }

    /// <summary>
    /// Serialized as the request body with the JSON property names clientId and clientSecret.
    /// </summary>
    private sealed class MachineCredentialRequest
    {
        [JsonPropertyName("clientId")]
        public string ClientId { get; set; } = string.Empty;

        [JsonPropertyName("clientSecret")]
        public string ClientSecret { get; set; } = string.Empty;
    }

    /// <summary>
    /// ExpiresAt is non-nullable, so a missing expiresAt field comes through as default.
    /// </summary>
    private sealed class MachineCredentialResponse
    {
        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("tokenType")]
        public string? TokenType { get; set; }

        [JsonPropertyName("expiresAt")]
        public DateTime ExpiresAt { get; set; }
    }
}
