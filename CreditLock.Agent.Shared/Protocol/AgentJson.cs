/*
 * Shared JSON settings for protocol messages: camelCase names on write, null properties left out,
 * and case-insensitive names on read. DeserializeEnvelope returns null when the text is the JSON
 * literal null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CreditLock.Agent.Shared.Protocol;

public static class AgentJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    public static string Serialize(object value)
    {
        return JsonSerializer.Serialize(value, Options);
    }

    public static AgentEnvelope? DeserializeEnvelope(string json)
    {
        return JsonSerializer.Deserialize<AgentEnvelope>(json, Options);
    }
}
