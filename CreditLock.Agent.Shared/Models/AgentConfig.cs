/*
 * Holds the agent's settings. The defaults point the API and WebSocket at a local server on port
 * 3000 with a 30-second heartbeat. The signing secret is optional.
 */
namespace CreditLock.Agent.Shared.Models;

public sealed class AgentConfig
{
    public string ApiBaseUrl { get; set; } = "http://localhost:3000/api";

    public string WsBaseUrl { get; set; } = "ws://localhost:3000";

    public string WsPath { get; set; } = "/ws/agent";

    public int HeartbeatIntervalSeconds { get; set; } = 30;

    public string AgentVersion { get; set; } = "0.5.5";

    public string? CommandSigningSecret { get; set; }

    /// <summary>
    /// Empty by default. When passed to SigningSecretResolver, a blank value selects its default
    /// credentials folder.
    /// </summary>
    public string DataDirectory { get; set; } = string.Empty;
}
