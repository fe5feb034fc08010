/*
 * Describes the product provider shown with the branding, with a default for every property.
 * BrandingStore.FixedProvider is a default-constructed instance, so these defaults are what saved
 * and loaded branding carry. The JSON names are set in camelCase by attributes.
 */
using System.Text.Json.Serialization;

namespace CreditLock.Agent.Shared.Models;

public sealed class SystemProviderInfo
{
    [JsonPropertyName("productName")]
    public string ProductName { get; set; } = "CreditLock";

    [JsonPropertyName("productFullName")]
    public string ProductFullName { get; set; } = "CreditLock RMM";

    [JsonPropertyName("companyName")]
    public string CompanyName { get; set; } = "Servicios Ejemplo";

    [JsonPropertyName("websiteUrl")]
    public string WebsiteUrl { get; set; } = "https://www.proveedor.example/";

    [JsonPropertyName("supportUrl")]
    public string SupportUrl { get; set; } = "https://www.proveedor.example/";

    [JsonPropertyName("renewUrl")]
    public string RenewUrl { get; set; } = "https://www.proveedor.example/";
}
