using System.Text.Json;

namespace CreditLock.Agent.Shared.Protocol;

/// <summary>
/// One agent message: its type, one of AgentEventTypes, and a payload left as raw JSON.
/// </summary>
public sealed class AgentEnvelope
{
    public string Type { get; set; } = string.Empty;

    public JsonElement? Payload { get; set; }
}
