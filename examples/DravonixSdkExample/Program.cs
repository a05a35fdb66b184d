/*
 * Reads settings from the command line, builds a service container with console logging and the
 * SDK core bound to the Dravonix:Sdk section, then loads a JSON array of records from a file. It
 * hands those records to the telemetry batch dispatcher, using the batch size from the same bound
 * options, and prints the summed acknowledgement. A DravonixSdkException is reported with its code
 * and HTTP status, and the process returns 1.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dravonix.Sdk.Core;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Errors;
using Dravonix.Sdk.Core.Ingest;

// Settings come from the command line, e.g. --Dravonix:Sdk:BaseUrl=... --Records=records.json --IngestPath=v1/telemetry
var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();

var services = new ServiceCollection();
services.AddLogging(logging => logging.AddConsole());
services.AddDravonixSdkCore(options => configuration.GetSection(DravonixSdkOptions.SectionName).Bind(options));
using var provider = services.BuildServiceProvider();

// A missing Records setting reads records.json, and a file holding JSON null gives an empty list.
// Elements typed as object come back as JsonElement values.
var records = JsonSerializer.Deserialize<List<object>>(File.ReadAllText(configuration["Records"] ?? "records.json")) ?? [];
var batchSize = provider.GetRequiredService<IOptions<DravonixSdkOptions>>().Value.TelemetryBatchSize;

try
{
    // The dispatcher splits the records into batches of batchSize and posts them to the ingest
    // path.
    var result = await provider.GetRequiredService<TelemetryBatchDispatcher>()
        .DispatchAsync(configuration["IngestPath"] ?? "v1/telemetry", records, batchSize);

    Console.WriteLine($"Submitted: {result.Submitted}");
    Console.WriteLine($"Accepted: {result.Accepted}");
    Console.WriteLine($"Dropped: {result.Dropped}");
    Console.WriteLine($"Duplicates: {result.Duplicates}");
    foreach (var rejection in result.Rejected)
    {
        Console.WriteLine($"Rejected: {rejection.EventId}: {rejection.Reason} ({rejection.Detail})");
    }

    Console.WriteLine($"Counted loss: {result.CountedLoss}");
    Console.WriteLine($"Batches sent: {result.BatchesSent}");
    Console.WriteLine($"Retries: {result.Retries}");
    // Returning 0 or 1 from top-level statements sets the process exit code.
    return 0;
}
catch (DravonixSdkException ex)
{
    Console.Error.WriteLine($"Failed: {ex.Code} (HTTP {ex.StatusCode}): {ex.Message}");
    return 1;
}
