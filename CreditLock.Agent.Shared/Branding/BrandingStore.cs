/*
 * Keeps company branding metadata as indented JSON and a logo image in a CreditLock branding
 * folder under the machine-wide application data directory. Saving and loading both replace the
 * provider section with the shared FixedProvider, so provider values stored in the file are not
 * kept. DownloadLogoIfNeededAsync reads the cached metadata to compare logo versions. It fetches
 * the logo over HTTP only when the cached version is lower or the logo file is missing, writes the
 * image through a temporary file, and then saves the new metadata. Errors while loading or
 * downloading are swallowed: loading returns null, and a failed download leaves the cache as it
 * was.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using CreditLock.Agent.Shared.Models;

namespace CreditLock.Agent.Shared.Branding;

public static class BrandingStore
{
    /// <summary>
    /// One shared instance is attached to every branding object this class saves or loads, so
    /// changing its properties changes them for all of those objects.
    /// </summary>
    public static readonly SystemProviderInfo FixedProvider = new();

    public static string BrandingDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CreditLock",
        "branding");

    public static string MetaPath => Path.Combine(BrandingDirectory, "branding.json");

    public static string LogoPath => Path.Combine(BrandingDirectory, "company-logo.jpg");

    public static void EnsureDirectory() => Directory.CreateDirectory(BrandingDirectory);

    public static void SaveMeta(CompanyBrandingInfo branding)
    {
        EnsureDirectory();
        // The provider is overwritten before serializing, so the file always holds FixedProvider's
        // values.
        branding.Provider = FixedProvider;
        var json = JsonSerializer.Serialize(branding, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(MetaPath, json);
    }

    public static CompanyBrandingInfo? LoadMeta()
    {
        try
        {
            if (!File.Exists(MetaPath))
            {
                return null;
            }

            var info = JsonSerializer.Deserialize<CompanyBrandingInfo>(File.ReadAllText(MetaPath));
            if (info is not null)
            {
                info.Provider = FixedProvider;
            }

            return info;
        }
        catch
        {
            return null;
        }
    }

    public static async Task SaveLogoAsync(byte[] bytes, CancellationToken ct = default)
    {
        EnsureDirectory();
        // Writing to a ".tmp" file first means a failed or cancelled write leaves any existing
        // logo untouched.
        var tmp = LogoPath + ".tmp";
        await File.WriteAllBytesAsync(tmp, bytes, ct).ConfigureAwait(false);
        // File.Move without the overwrite flag throws if the target exists, so the old logo is
        // deleted first.
        if (File.Exists(LogoPath))
        {
            File.Delete(LogoPath);
        }

        File.Move(tmp, LogoPath);
    }

    public static async Task DownloadLogoIfNeededAsync(
        HttpClient http,
        CompanyBrandingInfo branding,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(branding.CompanyLogoUrl))
        {
            return;
        }

        var cached = LoadMeta();
        // For example, a cached version of 3 with an incoming 3 skips the download, while an
        // incoming 4 downloads. If there is no metadata, or the logo file is gone, it always
        // downloads.
        if (cached is not null
            && cached.CompanyLogoVersion >= branding.CompanyLogoVersion
            && File.Exists(LogoPath))
        {
            return;
        }

        try
        {
            using var res = await http.GetAsync(branding.CompanyLogoUrl, ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
            {
                return;
            }

            var bytes = await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // An empty body counts as no logo, and neither the image nor the metadata is saved.
            if (bytes.Length == 0)
            {
                return;
            }

            await SaveLogoAsync(bytes, ct).ConfigureAwait(false);
            // The metadata is saved after the image, so the newer logo version is recorded only
            // once the file is on disk.
            SaveMeta(branding);
        }
        catch
        {
            // Ignorar.
        }
    }
}
