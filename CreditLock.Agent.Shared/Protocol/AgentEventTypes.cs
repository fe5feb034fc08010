/*
 * Names the agent protocol's message types as uppercase string constants: connection events,
 * heartbeats and pings, status requests, commands with their acknowledgement or failure, errors
 * and the welcome message.
 */
namespace CreditLock.Agent.Shared.Protocol;

public static class AgentEventTypes
{
    public const string DeviceConnected = "DEVICE_CONNECTED";
    public const string DeviceDisconnected = "DEVICE_DISCONNECTED";
    public const string Heartbeat = "HEARTBEAT";
    public const string Ping = "PING";
    public const string GetStatus = "GET_STATUS";
    public const string Command = "COMMAND";
    public const string CommandAck = "COMMAND_ACK";
    public const string CommandFailed = "COMMAND_FAILED";
    public const string Error = "ERROR";
    public const string Welcome = "WELCOME";
}
