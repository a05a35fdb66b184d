/*
 * Provides the test fixture. A recording HttpMessageHandler captures each outgoing request and
 * answers through a supplied function, optionally held back by a gate. TestSdk wraps it with JSON
 * and token response builders, a handler that answers the token endpoint itself, and Build, which
 * registers the SDK over that handler with fixed credentials and no retry delay.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Dravonix.Sdk.Core.Authentication;
using Dravonix.Sdk.Core.Configuration;

namespace Dravonix.Sdk.Core.Tests;

internal sealed record RecordedRequest(string Method, Uri Uri, Dictionary<string, string> Headers, string? Body)
{
    /// <summary>
    /// Headers is built with OrdinalIgnoreCase, so the lookup ignores the case of the name.
    /// </summary>
    public string? Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;

    /// <summary>
    /// Requests to any path ending in /authenticate count as token requests.
    /// </summary>
    public bool IsTokenRequest => Uri.AbsolutePath.EndsWith("/authenticate", StringComparison.Ordinal);
}

/// <summary>Records every request and answers it with the given function, after Gate completes.</summary>
internal sealed class RecordingHandler(Func<RecordedRequest, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<RecordedRequest> Requests { get; } = [];

    /// <summary>
    /// The handler awaits Gate before responding. A test can set an uncompleted task here to hold
    /// every response.
    /// </summary>
    public Task Gate { get; set; } = Task.CompletedTask;

    /// <summary>
    /// Returns a new list on each read, so later requests do not show up in a list already taken.
    /// </summary>
    public List<RecordedRequest> ApiRequests => Requests.Where(r => !r.IsTokenRequest).ToList();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Multiple values of one header are joined with commas. Only request headers are kept, so
        // content headers such as Content-Type are absent.
        var recorded = new RecordedRequest(
            request.Method.Method,
            request.RequestUri!,
            request.Headers.ToDictionary(h => h.Key, h => string.Join(",", h.Value), StringComparer.OrdinalIgnoreCase),
            request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken));
        // The lock is needed because concurrent callers can record at the same time.
        lock (Requests)
        {
            Requests.Add(recorded);
        }

        // The request is recorded before the gate, so a held request still counts in Requests.
        await Gate;
        return respond(recorded);
    }
}

internal static class TestSdk
{
    /// <summary>
    /// The test expectations build every URI from this base path.
    /// </summary>
    public const string BaseUrl = "https://api.test/base";

    public static HttpResponseMessage Json(int status, string body, params (string Name, string Value)[] headers)
    {
        var response = new HttpResponseMessage((HttpStatusCode)status)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        foreach (var (name, value) in headers)
        {
            // The result of TryAddWithoutValidation is ignored, so a header the response
            // collection refuses is silently skipped.
            response.Headers.TryAddWithoutValidation(name, value);
        }

        return response;
    }

    /// <summary>
    /// expiresAt is written in UTC round-trip format.
    /// </summary>
    public static HttpResponseMessage Token(string token, DateTimeOffset expiresAt)
        => Json(200, $$"""{"token":"{{token}}","tokenType":"Bearer","expiresAt":"{{expiresAt.UtcDateTime:O}}"}""");

    /// <summary>Answers the token endpoint with an hour-long token numbered by acquisition, and the rest with api.</summary>
    public static RecordingHandler Api(Func<RecordedRequest, HttpResponseMessage> api)
    {
        // The counter is per handler and increased with Interlocked, so concurrent acquisitions
        // still get distinct numbers: tok-1, tok-2 and so on.
        var tokens = 0;
        return new RecordingHandler(r => r.IsTokenRequest
            ? Token($"tok-{Interlocked.Increment(ref tokens)}", DateTimeOffset.UtcNow.AddHours(1))
            : api(r));
    }

    public static ServiceProvider Build(
        RecordingHandler handler,
        Action<DravonixSdkOptions>? configure = null,
        IDravonixAccessTokenProvider? tokenProvider = null)
    {
        var services = new ServiceCollection().AddLogging();
        // The trailing slash keeps "base" as part of the path when relative URIs resolve against
        // this address.
        services.AddSingleton(new HttpClient(handler) { BaseAddress = new Uri(BaseUrl + "/") });
        // The defaults are set first and the caller's configure runs last, so a test can override
        // any of them. A retry base delay of 0 keeps retries from waiting.
        void Configure(DravonixSdkOptions options)
        {
            options.BaseUrl = BaseUrl;
            options.MachineClientId = "client";
            options.MachineClientSecret = "secret";
            options.RetryBaseDelayMilliseconds = 0;
            configure?.Invoke(options);
        }

        // Without a supplied token provider, the registration uses machine identity, which this
        // handler answers.
        if (tokenProvider is null)
        {
            services.AddDravonixSdkCore(Configure);
        }
        else
        {
            services.AddDravonixSdkCore(Configure, tokenProvider);
        }

        return services.BuildServiceProvider();
    }
}
