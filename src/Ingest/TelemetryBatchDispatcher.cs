/*
 * Sends telemetry records in fixed-size, in-order batches and folds each batch acknowledgment into
 * one running TelemetryIngestResult. Each slice is wrapped in a records body and posted through
 * the transport, and the identical body is re-posted on retryable SDK errors until the retry
 * budget is spent. Batches go one at a time, and a non-retryable failure or an exhausted budget
 * throws, so counts from earlier batches are not returned.
 */
using Microsoft.Extensions.Logging;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Core.Transport;

namespace Dravonix.Sdk.Core.Ingest;

/// <summary>
/// Bounded, ordered batch delivery with duplicate counting and bounded whole-batch retry.
/// When the batch contract is not met the failure is surfaced.
/// </summary>
public sealed class TelemetryBatchDispatcher
{
    private readonly IDravonixTransport _transport;
    private readonly DravonixSdkOptions _options;
    private readonly ILogger _logger;
    /// <summary>
    /// Waiting goes through this function, so the second constructor can replace the retry delay;
    /// the first uses DefaultDelay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public TelemetryBatchDispatcher(IDravonixTransport transport, DravonixSdkOptions options, ILogger<TelemetryBatchDispatcher> logger)
        : this(transport, options, logger, DefaultDelay)
    {
    }

    public TelemetryBatchDispatcher(IDravonixTransport transport, DravonixSdkOptions options, ILogger logger, Func<TimeSpan, CancellationToken, Task> delay)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _delay = delay ?? throw new ArgumentNullException(nameof(delay));
    }

    /// <summary>
    /// Dispatches <paramref name="records"/> in order, chunking into batches of at most
    /// <paramref name="maxBatchSize"/>. A non-positive batch size is rejected before transport.
    /// On a retryable failure the batch body is re-sent whole (same order, same records)
    /// up to the configured retry budget.
    /// </summary>
    public async Task<TelemetryIngestResult> DispatchAsync(
        string path,
        IReadOnlyList<object> records,
        int maxBatchSize,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (maxBatchSize <= 0)
        {
            throw new DravonixSdkException(
                DravonixSdkErrorCodes.InvalidRequest,
                "The ingest batch size must be positive (fail-closed: no unbounded batches).");
        }

        // With an empty list the loop never runs and the result shows zero submitted and zero
        // batches sent.
        var result = new TelemetryIngestResult { Submitted = records.Count };
        var offset = 0;
        while (offset < records.Count)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Example: 250 records with size 100 give slices 0-99, 100-199 and 200-249, so
            // BatchesSent is 3 and the last slice is simply shorter.
            var batchRecords = records.Skip(offset).Take(maxBatchSize).ToList();
            var batchBody = new TelemetryRecordsBody(batchRecords);

            var (response, retries) = await SendWholeBatchWithRetryAsync(path, batchBody, cancellationToken)
                .ConfigureAwait(false);

            result.BatchesSent++;
            result.Retries += retries;
            result.Accepted += response.Accepted;
            result.Dropped += response.Dropped;
            // Duplicates is the length of the id list; a null list counts as zero, and a null
            // Rejected list adds nothing.
            result.Duplicates += response.DuplicateEventIds?.Count ?? 0;
            if (response.Rejected is not null)
            {
                result.Rejected.AddRange(response.Rejected);
            }

            offset += maxBatchSize;
        }

        return result;
    }

    private async Task<(TelemetryBatchResponse Response, int Retries)> SendWholeBatchWithRetryAsync(
        string path,
        object body,
        CancellationToken cancellationToken)
    {
        // attempt counts every send including the first; retries counts only re-sends and is added
        // to the result.
        var attempt = 0;
        var retries = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            attempt++;

            // Only retryable DravonixSdkExceptions are caught, and only while attempt is within
            // MaxRetries, where a negative value counts as 0. With MaxRetries 3 the batch is sent
            // at most 4 times, and the error from the fourth send propagates. Other exceptions
            // propagate at once.
            try
            {
                var response = await _transport.SendAsync<TelemetryBatchResponse>(new DravonixSdkRequest
                {
                    Method = "POST",
                    Path = path,
                    Body = body
                }, cancellationToken).ConfigureAwait(false);
                return (response, retries);
            }
            catch (DravonixSdkException ex) when (ex.IsRetryable && attempt <= Math.Max(0, _options.MaxRetries))
            {
                retries++;
                // A server Retry-After wins. Otherwise the backoff doubles from the base: with a
                // 200 ms base, attempts 1, 2 and 3 wait 200, 400 and 800 ms.
                var delay = ex.RetryAfter ?? TimeSpan.FromMilliseconds(
                    _options.RetryBaseDelayMilliseconds * Math.Pow(2, attempt - 1));
                _logger.LogWarning(
                    "Retryable ingest failure {Code} on batch attempt {Attempt}; retrying the whole batch after {Delay}.",
                    ex.Code,
                    attempt,
                    delay);
                await _delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Zero or negative waits complete immediately instead of calling Task.Delay.
    /// </summary>
    private static Task DefaultDelay(TimeSpan delay, CancellationToken cancellationToken)
        => delay > TimeSpan.Zero ? Task.Delay(delay, cancellationToken) : Task.CompletedTask;

    /// <summary>
    /// Wraps the slice so the posted body is an object holding a Records list rather than a bare
    /// array.
    /// </summary>
    private sealed class TelemetryRecordsBody
    {
        public TelemetryRecordsBody(IReadOnlyList<object> records)
        {
            Records = records;
        }

        public IReadOnlyList<object> Records { get; }
    }
}
