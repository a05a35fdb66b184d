/*
 * Tests the telemetry batch dispatcher. It checks the order and size of the posted batches, how
 * the per-batch acknowledgements are summed, that a retryable failure resends the whole batch, and
 * that a non-positive batch size is rejected before anything is sent.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Core.Ingest;

namespace Dravonix.Sdk.Core.Tests;

public class TelemetryBatchDispatcherTests
{
    /// <summary>
    /// There are 250 records with event ids e0 to e249, so batch size 100 gives batches of 100, 100
    /// and 50.
    /// </summary>
    private static readonly IReadOnlyList<object> Records =
        Enumerable.Range(0, 250).Select(i => (object)new { eventId = $"e{i}" }).ToList();

    /// <summary>
    /// Reads the eventId of each record in the request's "records" array, in order.
    /// </summary>
    private static List<string> EventIds(RecordedRequest request)
    {
        using var body = JsonDocument.Parse(request.Body!);
        return body.RootElement.GetProperty("records").EnumerateArray()
            .Select(record => record.GetProperty("eventId").GetString()!).ToList();
    }

    [Fact]
    public async Task DispatchAsync_PostsOrderedBoundedBatchesAndSumsTheAcknowledgements()
    {
        // Each batch is acknowledged with count-3 accepted, 1 dropped, its first id as a duplicate
        // and its second id rejected.
        var handler = TestSdk.Api(request =>
        {
            var ids = EventIds(request);
            return TestSdk.Json(200, JsonSerializer.Serialize(new
            {
                accepted = ids.Count - 3,
                dropped = 1,
                duplicateEventIds = new[] { ids[0] },
                rejected = new[] { new { reason = "reserved key", eventId = ids[1], detail = "tenantId" } }
            }));
        });
        using var provider = TestSdk.Build(handler);

        // The leading slash in "/v1/ingest" still resolves under /base, as the next check shows.
        var result = await provider.GetRequiredService<TelemetryBatchDispatcher>().DispatchAsync("/v1/ingest", Records, 100);

        Assert.All(handler.ApiRequests, r => Assert.Equal("https://api.test/base/v1/ingest", r.Uri.ToString()));
        Assert.Equal([100, 100, 50], handler.ApiRequests.Select(r => EventIds(r).Count));
        Assert.Equal(Enumerable.Range(0, 250).Select(i => $"e{i}"), handler.ApiRequests.SelectMany(EventIds));
        Assert.Equal(250, result.Submitted);
        // The sums are: accepted 97+97+47=241, dropped 3, duplicates 3, and rejected e1, e101 and
        // e201.
        Assert.Equal(241, result.Accepted);
        Assert.Equal(3, result.Dropped);
        Assert.Equal(3, result.Duplicates);
        Assert.Equal(["e1", "e101", "e201"], result.Rejected.Select(r => r.EventId));
        Assert.Equal("reserved key", result.Rejected[0].Reason);
        Assert.Equal(3, result.BatchesSent);
        Assert.Equal(0, result.Retries);
        // CountedLoss is 6 although 9 records went unaccepted, so the total must not include every
        // kind of loss.
        Assert.Equal(6, result.CountedLoss);
    }

    [Fact]
    public async Task RetryableFailure_SendsTheSameBatchAgainWhole()
    {
        // With MaxRetries 1 the transport sends twice before the dispatcher sees the failure.
        var sends = 0;
        // The first two sends get 503 and every later one gets 200.
        var handler = TestSdk.Api(_ => ++sends <= 2
            ? TestSdk.Json(503, "")
            : TestSdk.Json(200, """{"accepted":3}"""));
        using var provider = TestSdk.Build(handler, options => options.MaxRetries = 1);

        var result = await provider.GetRequiredService<TelemetryBatchDispatcher>().DispatchAsync("v1/ingest", Records.Take(3).ToList(), 10);

        // The transport spends its two sends on the 503s. The dispatcher then resends once, so
        // Retries is 1 while BatchesSent stays 1.
        Assert.Equal(1, result.Retries);
        Assert.Equal(1, result.BatchesSent);
        Assert.Equal(3, result.Accepted);
        // All three sends carry an identical body, so the same batch was resent whole.
        Assert.Single(handler.ApiRequests.Select(r => r.Body).Distinct());
    }

    [Fact]
    public async Task RetryableFailure_ThrowsOnceTheBatchRetriesAreSpent()
    {
        // Every API call gets 429.
        var handler = TestSdk.Api(_ => TestSdk.Json(429, ""));
        using var provider = TestSdk.Build(handler, options => options.MaxRetries = 1);

        var error = await Assert.ThrowsAsync<DravonixSdkException>(() =>
            provider.GetRequiredService<TelemetryBatchDispatcher>().DispatchAsync("v1/ingest", Records, 100));

        Assert.Equal(DravonixSdkErrorCodes.ResourceLimitExceeded, error.Code);
        // The first batch alone takes 2 transport sends times 2 dispatcher attempts, which is 4.
        // The other batches are never sent.
        Assert.Equal(4, handler.ApiRequests.Count);
    }

    [Fact]
    public async Task NonPositiveBatchSize_ThrowsInvalidRequestBeforeSending()
    {
        var handler = TestSdk.Api(_ => TestSdk.Json(200, "{}"));
        using var provider = TestSdk.Build(handler);

        var error = await Assert.ThrowsAsync<DravonixSdkException>(() =>
            provider.GetRequiredService<TelemetryBatchDispatcher>().DispatchAsync("v1/ingest", Records, 0));

        Assert.Equal(DravonixSdkErrorCodes.InvalidRequest, error.Code);
        // No requests were recorded at all, so the check also runs before any token acquisition.
        Assert.Empty(handler.Requests);
    }
}
