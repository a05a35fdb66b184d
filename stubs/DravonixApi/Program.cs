// Stand-in for the Dravonix machine API, used by the example in examples/DravonixSdkExample; not the real service.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Dravonix.Sdk.Core;
using Dravonix.Sdk.Core.Ingest;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var settings = app.Configuration;
var issuedTokens = new ConcurrentDictionary<string, DateTimeOffset>();
var acceptedEventIds = new ConcurrentDictionary<string, bool>();

app.Use(async (context, next) =>
{
    var headers = context.Request.Headers;
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} X-Tenant-Id={headers["X-Tenant-Id"]} "
        + $"X-Namespace={headers["X-Namespace"]} X-Application-ID={headers["X-Application-ID"]}");
    await next();
});

app.MapPost("/v1/auth/api-client/authenticate", (HttpContext context, Credentials credentials) =>
{
    if (string.IsNullOrEmpty(settings["ClientId"])
        || credentials.ClientId != settings["ClientId"]
        || credentials.ClientSecret != settings["ClientSecret"])
    {
        return Unauthorized(context, "INVALID_MACHINE_CREDENTIAL", "The machine credentials were not accepted.");
    }

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var expiresAt = DateTimeOffset.UtcNow.AddSeconds(settings.GetValue("TokenLifetimeSeconds", 300));
    issuedTokens[token] = expiresAt;
    return Results.Json(new { token, tokenType = "Bearer", expiresAt = expiresAt.UtcDateTime });
});

app.MapPost("/{**path}", async (HttpContext context) =>
{
    var authorization = context.Request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal)
        || !issuedTokens.TryGetValue(authorization["Bearer ".Length..], out var expiresAt))
    {
        return Unauthorized(context, "AUTHENTICATION_REQUIRED", "A Bearer token issued by this server is required.");
    }

    if (expiresAt <= DateTimeOffset.UtcNow)
    {
        return Unauthorized(context, "TOKEN_EXPIRED", "The Bearer token has expired.");
    }

    var batch = await context.Request.ReadFromJsonAsync<RecordsBody>(DravonixSdkJson.Options);
    var response = new TelemetryBatchResponse();
    foreach (var record in batch?.Records ?? [])
    {
        var eventId = record.ValueKind == JsonValueKind.Object
            && record.TryGetProperty("eventId", out var id) && id.ValueKind == JsonValueKind.String
                ? id.GetString()
                : null;
        var reservedKey = record.ValueKind == JsonValueKind.Object
            ? DravonixIngestTenancy.FindReservedKey(record.Deserialize<Dictionary<string, object?>>())
            : null;

        if (reservedKey is not null)
        {
            response.Rejected.Add(new TelemetryRejection { Reason = "reserved tenancy key", EventId = eventId, Detail = reservedKey });
        }
        else if (string.IsNullOrEmpty(eventId))
        {
            response.Dropped++;
        }
        else if (!acceptedEventIds.TryAdd(eventId, true))
        {
            response.DuplicateEventIds.Add(eventId);
        }
        else
        {
            response.Accepted++;
        }
    }

    return Results.Json(response, DravonixSdkJson.Options);
});

app.Run();

static IResult Unauthorized(HttpContext context, string code, string message)
{
    context.Response.Headers["X-Request-ID"] = Guid.NewGuid().ToString("N");
    return Results.Json(new { error = new { code, message } }, statusCode: StatusCodes.Status401Unauthorized);
}

internal sealed record Credentials(string? ClientId, string? ClientSecret);

internal sealed record RecordsBody(List<JsonElement>? Records);
