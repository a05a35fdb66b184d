/*
 * Builds one shared System.Text.Json configuration with camelCase names, case-insensitive reading,
 * numbers accepted from quoted strings and enums written as camelCase strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dravonix.Sdk.Core;

/// <summary>
/// Serializer options shared by the Dravonix machine SDKs.
/// </summary>
public static class DravonixSdkJson
{
    public static readonly JsonSerializerOptions Options = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };
        // The true flag still lets enum values be read from plain integers.
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
        return options;
    }
}
