using System.Text.Json.Serialization;

namespace CreditLock.Agent.Shared.Models;

/// <summary>
/// The lender's branding as the server sends it and as BrandingStore caches it. A higher
/// CompanyLogoVersion means a newer logo.
/// </summary>
public sealed class CompanyBrandingInfo
{
    [JsonPropertyName("companyName")]
    public string CompanyName { get; set; } = string.Empty;

    [JsonPropertyName("companyLogoUrl")]
    public string? CompanyLogoUrl { get; set; }

    [JsonPropertyName("companyLogoVersion")]
    public int CompanyLogoVersion { get; set; }

    /// <summary>
    /// BrandingStore always puts its FixedProvider here.
    /// </summary>
    [JsonPropertyName("provider")]
    public SystemProviderInfo? Provider { get; set; }
}
