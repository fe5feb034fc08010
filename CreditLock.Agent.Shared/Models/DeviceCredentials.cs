/*
 * DeviceCredentials is the shape that SigningSecretResolver reads from device-credentials.json. It
 * has no name attributes, so its JSON binding depends on the serializer options used.
 * EnrollmentResponse maps the server's enrollment reply, with its camelCase names fixed by
 * attributes. Besides the credentials, the reply carries lock and connection status and optional
 * company branding. The defaults apply whenever a field is absent from the JSON: a 30-second
 * heartbeat, and "/ws/agent" for the WebSocket path in the response.
 */
using System.Text.Json.Serialization;

namespace CreditLock.Agent.Shared.Models;

public sealed class DeviceCredentials
{
    public string? DeviceDbId { get; set; }

    public string DeviceId { get; set; } = string.Empty;

    public string DeviceToken { get; set; } = string.Empty;

    public string? CompanyId { get; set; }

    public DateTimeOffset? TokenExpiresAt { get; set; }

    public int HeartbeatIntervalSeconds { get; set; } = 30;

    /// <summary>
    /// Nullable here, unlike EnrollmentResponse.WsPath, so a missing path stays null instead of
    /// taking a default.
    /// </summary>
    public string? WsPath { get; set; }

    public string? WsUrl { get; set; }

    public string? CommandSigningSecret { get; set; }
}

public sealed class EnrollmentResponse
{
    [JsonPropertyName("deviceDbId")]
    public string DeviceDbId { get; set; } = string.Empty;

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("deviceToken")]
    public string DeviceToken { get; set; } = string.Empty;

    [JsonPropertyName("companyId")]
    public string? CompanyId { get; set; }

    [JsonPropertyName("tokenExpiresAt")]
    public DateTimeOffset? TokenExpiresAt { get; set; }

    [JsonPropertyName("heartbeatIntervalSeconds")]
    public int HeartbeatIntervalSeconds { get; set; } = 30;

    [JsonPropertyName("wsPath")]
    public string WsPath { get; set; } = "/ws/agent";

    [JsonPropertyName("wsUrl")]
    public string? WsUrl { get; set; }

    [JsonPropertyName("lockStatus")]
    public string? LockStatus { get; set; }

    [JsonPropertyName("connectionStatus")]
    public string? ConnectionStatus { get; set; }

    [JsonPropertyName("commandSigningSecret")]
    public string? CommandSigningSecret { get; set; }

    /// <summary>
    /// Null when the reply carries no branding. BrandingStore replaces the Provider section of any
    /// branding it saves.
    /// </summary>
    [JsonPropertyName("branding")]
    public CompanyBrandingInfo? Branding { get; set; }
}
