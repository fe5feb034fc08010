using System.Net.Http.Json;
using System.Text.Json;

namespace CreditLock.Agent.Setup;

/// <summary>
/// Values read from setup.config.json. Any key missing from the file keeps the default shown here.
/// </summary>
internal sealed class SetupConfig
{
    [System.Text.Json.Serialization.JsonPropertyName("ApiBaseUrl")]
    public string ApiBaseUrl { get; set; } = "https://panel.example/api";

    [System.Text.Json.Serialization.JsonPropertyName("WsBaseUrl")]
    public string WsBaseUrl { get; set; } = "wss://panel.example";

    [System.Text.Json.Serialization.JsonPropertyName("CommandSigningSecret")]
    public string CommandSigningSecret { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("AdminEmail")]
    public string AdminEmail { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("EnrollmentCode")]
    public string EnrollmentCode { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("InstallToken")]
    public string InstallToken { get; set; } = "";
}

internal sealed class LoginResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("accessToken")]
    public string? AccessToken { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("access_token")]
    public string? AccessTokenSnake { get; set; }

    /// <summary>
    /// Accepts either camelCase or snake_case token keys. A blank camelCase value falls back to the
    /// snake_case one, which may itself be null.
    /// </summary>
    public string? ResolveAccessToken() => string.IsNullOrWhiteSpace(AccessToken) ? AccessTokenSnake : AccessToken;
}

internal sealed class EnrollmentCodeResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("code")]
    public string? Code { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string? Id { get; set; }
}

internal sealed class IdentityResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("company")]
    public CompanyIdentity? Company { get; set; }
}

internal sealed class CompanyIdentity
{
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string? Name { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("tradeName")]
    public string? TradeName { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("contactName")]
    public string? ContactName { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("logoUrl")]
    public string? LogoUrl { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("companyName")]
    public string? CompanyName { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("companyLogoUrl")]
    public string? CompanyLogoUrl { get; set; }

    /// <summary>
    /// The preferred name order is tradeName, then name, then companyName. Whitespace-only values
    /// are skipped, and the result is null if all three are empty.
    /// </summary>
    public string? ResolveName() =>
        !string.IsNullOrWhiteSpace(TradeName) ? TradeName : !string.IsNullOrWhiteSpace(Name) ? Name : CompanyName;

    /// <summary>
    /// logoUrl is used when it is not blank; otherwise companyLogoUrl, which may be null.
    /// </summary>
    public string? ResolveLogoUrl() => !string.IsNullOrWhiteSpace(LogoUrl) ? LogoUrl : CompanyLogoUrl;
}

/// <summary>Datos del proveedor para mostrar en el setup (nombre + logo).</summary>
internal sealed record BrandingPreview(string CompanyName, byte[]? LogoBytes);
