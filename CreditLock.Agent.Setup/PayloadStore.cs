/*
 * Finds the zipped agent binaries embedded as a manifest resource in the Setup exe and unpacks
 * them into a target folder. InstallerEngine extracts them into the install directory, while the
 * --verify mode extracts them into a temporary folder.
 */
using System.IO.Compression;
using System.Reflection;

namespace CreditLock.Agent.Setup;

internal static class PayloadStore
{
    private const string ResourceSuffix = "agent-payload.zip";

    /// <summary>
    /// Manifest resource names carry a prefix, so the name is matched by its suffix, ignoring case.
    /// The first match wins, and the lookup reruns on each access.
    /// </summary>
    private static string? ResourceName =>
        Assembly.GetExecutingAssembly()
            .GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase));

    public static bool HasEmbeddedPayload => ResourceName is not null;

    public static int Extract(string targetDir, Action<string> log)
    {
        var resource = ResourceName ?? throw new InvalidOperationException(
            "Este ejecutable no incluye los binarios del agente. Use el instalador generado con build-installer.ps1.");

        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("No se pudo leer el paquete embebido.");

        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        Directory.CreateDirectory(targetDir);

        var root = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar);
        var count = 0;
        foreach (var entry in archive.Entries)
        {
            // Entries with an empty Name are directory entries; folders are created from the file
            // paths instead.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            var dest = Path.GetFullPath(Path.Combine(root, entry.FullName));
            // The resolved path must start with the root plus a separator, so an entry such as
            // ../x.dll aborts the extraction; files already extracted stay in place.
            if (!dest.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Entrada de paquete fuera del directorio de instalacion.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // overwrite: true lets a reinstall replace existing files.
            entry.ExtractToFile(dest, overwrite: true);
            count++;
        }

        log($"Binarios extraidos: {count} archivos -> {targetDir}");
        return count;
    }
}
