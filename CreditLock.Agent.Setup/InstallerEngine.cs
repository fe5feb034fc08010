/*
 * Installs the agent from the payload embedded in the Setup exe, enrolls the device with the
 * panel's API and registers the agent as an auto-start Windows service. The records below describe
 * the optional setup.config.json and the panel's JSON replies. InstallerEngine.RunAsync runs the
 * steps in a fixed order: extract binaries, enroll, show branding, write credentials, write
 * appsettings.json, then create and start the service. Progress goes out through the log callback,
 * and the lender's name and logo through the branding callback. Both callbacks can run on a
 * thread-pool thread, since the awaits use ConfigureAwait(false). Enrollment failures throw, while
 * service failures come back as an unsuccessful InstallResult.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CreditLock.Agent.Shared.Branding;
using CreditLock.Agent.Shared.Crypto;
using CreditLock.Agent.Shared.Models;

namespace CreditLock.Agent.Setup;

/// <summary>
/// Shape of setup.config.json next to the Setup exe; a key missing from the file keeps the
/// initializer's value.
/// </summary>
internal sealed class SetupConfig
{
    [JsonPropertyName("ApiBaseUrl")]
    public string ApiBaseUrl { get; set; } = "https://panel.example/api";

    [JsonPropertyName("WsBaseUrl")]
    public string WsBaseUrl { get; set; } = "wss://panel.example";

    [JsonPropertyName("CommandSigningSecret")]
    public string CommandSigningSecret { get; set; } = "";

    [JsonPropertyName("AdminEmail")]
    public string AdminEmail { get; set; } = "";

    [JsonPropertyName("EnrollmentCode")]
    public string EnrollmentCode { get; set; } = "";

    [JsonPropertyName("InstallToken")]
    public string InstallToken { get; set; } = "";
}

/// <summary>
/// Accepts the token under either the camelCase or the snake_case key.
/// </summary>
internal sealed class LoginResponse
{
    [JsonPropertyName("accessToken")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("access_token")]
    public string? AccessTokenSnake { get; set; }

    /// <summary>
    /// The camelCase value wins unless it is null or whitespace; then the snake_case value is
    /// returned as it is, which may itself be null.
    /// </summary>
    public string? ResolveAccessToken() => string.IsNullOrWhiteSpace(AccessToken) ? AccessTokenSnake : AccessToken;
}

internal sealed class EnrollmentCodeResponse
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }
}

internal sealed class IdentityResponse
{
    [JsonPropertyName("company")]
    public CompanyIdentity? Company { get; set; }
}

internal sealed class CompanyIdentity
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("tradeName")]
    public string? TradeName { get; set; }

    [JsonPropertyName("contactName")]
    public string? ContactName { get; set; }

    [JsonPropertyName("logoUrl")]
    public string? LogoUrl { get; set; }

    [JsonPropertyName("companyName")]
    public string? CompanyName { get; set; }

    [JsonPropertyName("companyLogoUrl")]
    public string? CompanyLogoUrl { get; set; }

    /// <summary>
    /// Trade name first, then name, then companyName; e.g. tradeName "" and name "Lender SA" gives
    /// "Lender SA". The last fallback is returned even when it is blank or null.
    /// </summary>
    public string? ResolveName() =>
        !string.IsNullOrWhiteSpace(TradeName) ? TradeName : !string.IsNullOrWhiteSpace(Name) ? Name : CompanyName;

    /// <summary>
    /// logoUrl unless it is null or whitespace, else companyLogoUrl as it is.
    /// </summary>
    public string? ResolveLogoUrl() => !string.IsNullOrWhiteSpace(LogoUrl) ? LogoUrl : CompanyLogoUrl;
}

/// <summary>Datos del proveedor para mostrar en el setup (nombre + logo).</summary>
internal sealed record BrandingPreview(string CompanyName, byte[]? LogoBytes);

/// <summary>
/// Outcome of an install that got past enrollment. Success is false when the agent is installed
/// and enrolled but its service could not be registered or started; Message says why.
/// </summary>
internal sealed record InstallResult(bool Success, string Message, string? DeviceId, string CredentialsPath);

/// <summary>
/// Installs the agent and enrolls this device against the panel's API. Every step is reported
/// through the log callback; the branding callback gets the lender's name and logo once known.
/// </summary>
internal sealed class InstallerEngine
{
    /// <summary>
    /// Used as the sc.exe service name and in the success message; it contains a space, so every
    /// sc.exe argument quotes it.
    /// </summary>
    private const string ServiceName = "CreditLock Agent";

    /// <summary>
    /// Indented JSON keeps the credentials file and appsettings.json readable on disk.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly Action<string> _log;
    private readonly Action<BrandingPreview> _onBranding;

    public InstallerEngine(Action<string> log, Action<BrandingPreview> onBranding)
    {
        _log = log;
        _onBranding = onBranding;
    }

    /// <summary>
    /// The folder of the running Setup exe, where setup.config.json is looked for.
    /// </summary>
    public static string PackageDirectory => AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// ProgramFiles\CreditLock\Agent. Mono has no ProgramFiles, so there it is relative to the
    /// working directory.
    /// </summary>
    public static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "CreditLock",
        "Agent");

    /// <summary>
    /// A missing or malformed setup.config.json gives the defaults.
    /// </summary>
    public static SetupConfig LoadConfigOrDefault()
    {
        // Any read or parse failure falls through to the defaults, so a broken file does not stop
        // the form from opening.
        try
        {
            var path = Path.Combine(PackageDirectory, "setup.config.json");
            if (File.Exists(path))
            {
                // A file holding the JSON literal null deserializes to null, which also gives the
                // defaults.
                return JsonSerializer.Deserialize<SetupConfig>(File.ReadAllText(path)) ?? new SetupConfig();
            }
        }
        catch
        {
        }

        return new SetupConfig();
    }

    public async Task<InstallResult> RunAsync(
        string apiBaseUrl,
        string wsBaseUrl,
        string enrollmentCode,
        CancellationToken ct)
    {
        _log("Extrayendo binarios del agente...");
        // Extraction comes first. It throws when the exe carries no payload, before any request
        // reaches the panel. It also creates InstallDirectory, where appsettings.json is written
        // later.
        PayloadStore.Extract(InstallDirectory, _log);

        // This locally generated id goes only into the enroll request; the id reported back to the
        // caller is enrollment.DeviceId from the panel.
        var deviceId = DeviceIdGenerator.Create();
        _log("Enrolando equipo en " + apiBaseUrl + " ...");
        using var http = new HttpClient();
        using var res = await http.PostAsJsonAsync(
            apiBaseUrl.TrimEnd('/') + "/devices/enroll",
            new { enrollmentCode, deviceId },
            ct).ConfigureAwait(false);
        // A rejection throws with the status code, reason and response body, so the form shows the
        // panel's own error text.
        if (!res.IsSuccessStatusCode)
        {
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException($"El panel rechazo el enrolamiento ({(int)res.StatusCode} {res.ReasonPhrase}): {text}");
        }

        // A body of JSON null deserializes to null and is turned into an exception as well.
        var enrollment = await res.Content.ReadFromJsonAsync<EnrollmentResponse>(cancellationToken: ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("El panel devolvio una respuesta vacia.");
        _log("Equipo enrolado: " + enrollment.DeviceDbId);

        // Branding is optional; without it the form keeps its logo and name hidden.
        if (enrollment.Branding is { } branding)
        {
            await BrandingStore.DownloadLogoIfNeededAsync(http, branding, ct).ConfigureAwait(false);
            // The logo is read from BrandingStore.LogoPath after the download step; if no file is
            // there, the preview carries null and the form shows only the name.
            var logo = File.Exists(BrandingStore.LogoPath) ? File.ReadAllBytes(BrandingStore.LogoPath) : null;
            _onBranding(new BrandingPreview(branding.CompanyName, logo));
            _log("Proveedor: " + branding.CompanyName);
        }

        var credentialsPath = SigningSecretResolver.CredentialsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(credentialsPath)!);
        // The credentials file is overwritten on each run, and it is on disk before sc.exe creates
        // the service.
        File.WriteAllText(credentialsPath, JsonSerializer.Serialize(
            new DeviceCredentials
            {
                DeviceDbId = enrollment.DeviceDbId,
                DeviceId = enrollment.DeviceId,
                DeviceToken = enrollment.DeviceToken,
                CompanyId = enrollment.CompanyId,
                TokenExpiresAt = enrollment.TokenExpiresAt,
                HeartbeatIntervalSeconds = enrollment.HeartbeatIntervalSeconds,
                WsPath = enrollment.WsPath,
                WsUrl = enrollment.WsUrl,
                CommandSigningSecret = enrollment.CommandSigningSecret,
            },
            WriteOptions));
        _log("Credenciales guardadas.");

        // setup.config.json is read again here only for its signing secret; a blank secret is
        // written as null rather than as an empty string.
        var setupConfig = LoadConfigOrDefault();
        File.WriteAllText(Path.Combine(InstallDirectory, "appsettings.json"), JsonSerializer.Serialize(
            new AgentConfig
            {
                ApiBaseUrl = apiBaseUrl,
                WsBaseUrl = wsBaseUrl,
                WsPath = enrollment.WsPath,
                HeartbeatIntervalSeconds = enrollment.HeartbeatIntervalSeconds,
                CommandSigningSecret = string.IsNullOrWhiteSpace(setupConfig.CommandSigningSecret)
                    ? null
                    : setupConfig.CommandSigningSecret,
            },
            WriteOptions));
        _log("Configuracion del agente guardada: appsettings.json");

        // GetFullPath makes binPath absolute even when InstallDirectory is relative.
        var service = Path.Combine(Path.GetFullPath(InstallDirectory), "CreditLock.Agent.Service.exe");
        // sc.exe needs the space after "binPath=" and "start=". The ?? chain runs start only when
        // create returned null, so a failing create skips start and its message becomes the
        // result.
        var serviceError = RunServiceControl($"create \"{ServiceName}\" binPath= \"{service}\" start= auto")
            ?? RunServiceControl($"start \"{ServiceName}\"");
        // Success means both sc.exe calls exited with 0. Otherwise the agent files and credentials
        // stay in place, and Message explains the service failure.
        return serviceError is null
            ? new InstallResult(true, "Instalacion completada. Servicio iniciado: " + ServiceName, enrollment.DeviceId, credentialsPath)
            : new InstallResult(false, serviceError, enrollment.DeviceId, credentialsPath);
    }

    /// <summary>
    /// Runs sc.exe and logs what it prints. Returns null on success, else what went wrong.
    /// </summary>
    private string? RunServiceControl(string arguments)
    {
        _log("sc.exe " + arguments);
        try
        {
            using var process = Process.Start(new ProcessStartInfo("sc.exe", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            })!;
            // Standard output is read to the end before WaitForExit, because waiting first could
            // block if sc.exe fills the pipe buffer.
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            _log(output);
            // Any nonzero exit code counts as failure and goes into the message together with the
            // arguments used.
            return process.ExitCode == 0
                ? null
                : $"Agente instalado, pero el servicio fallo (sc.exe {arguments}: codigo {process.ExitCode}).";
        }
        catch (Win32Exception ex)
        {
            return "Agente instalado, pero no se pudo ejecutar sc.exe: " + ex.Message;
        }
    }
}
