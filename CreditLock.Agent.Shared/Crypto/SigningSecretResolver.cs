/*
 * Finds the command signing secret from three sources in priority order: the
 * COMMAND_SIGNING_SECRET environment variable, the configured value, and the secret stored in the
 * device credentials JSON file. The first value that is not null or whitespace wins and is
 * returned trimmed. If none has a value, the result is null. The credentials file is read on every
 * call, even when an earlier source wins. Any read or parse error there just counts as no value.
 */
using System.Text.Json;
using CreditLock.Agent.Shared.Models;

namespace CreditLock.Agent.Shared.Crypto;

public static class SigningSecretResolver
{
    /// <summary>
    /// Case-insensitive matching lets the file's property names bind to DeviceCredentials in any
    /// letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static string? Resolve(string? fromConfig, string? dataDirectory = null)
    {
        var fromEnv = Environment.GetEnvironmentVariable("COMMAND_SIGNING_SECRET");
        var fromCredentials = TryLoadFromCredentials(dataDirectory);

        return FirstNonEmpty(fromEnv, fromConfig, fromCredentials);
    }

    public static string CredentialsPath(string? dataDirectory = null)
    {
        // A blank dataDirectory falls back to CreditLock\Agent under the common application data
        // folder.
        var root = string.IsNullOrWhiteSpace(dataDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CreditLock", "Agent")
            : dataDirectory;
        return Path.Combine(root, "device-credentials.json");
    }

    private static string? TryLoadFromCredentials(string? dataDirectory)
    {
        try
        {
            var path = CredentialsPath(dataDirectory);
            if (!File.Exists(path))
            {
                return null;
            }

            var credentials = JsonSerializer.Deserialize<DeviceCredentials>(File.ReadAllText(path), JsonOptions);
            return string.IsNullOrWhiteSpace(credentials?.CommandSigningSecret) ? null : credentials.CommandSigningSecret;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Example: (" ", null, "abc ") skips the blank and the null and returns "abc".
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }
}
