/*
 * Runs the installer end to end against a PanelApiStub that accepts only Code. Each test instance
 * gets its own temp folder as the current directory, with the repo's stubs/bin put ahead of the
 * saved PATH. The constructor picks a free loopback port and starts the server there. Dispose
 * shuts the server down, restores the directory and PATH, and deletes both the work folder and the
 * CreditLock folder under CommonApplicationData. The last test instead launches the built Setup
 * exe under mono with --verify.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CreditLock.Agent.ApiStub;
using CreditLock.Agent.Setup;
using CreditLock.Agent.Shared.Crypto;
using CreditLock.Agent.Shared.Enrollment;
using CreditLock.Agent.Shared.Models;
using Xunit;

namespace CreditLock.Agent.Tests;

/// <summary>
/// Runs in a scratch working directory (the install folder lands there under Mono), with the
/// API stand-in started here and stubs/bin (sc.exe) on PATH.
/// </summary>
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// Written in lowercase with spaces. The tests pass it through EnrollmentCodeFormat.Normalize
    /// before calling RunAsync, and the server normalizes its own codes, so both sides compare the
    /// same canonical dashed form.
    /// </summary>
    private const string Code = "a1b2c3d4 e5f60718 293a4b5c";

    /// <summary>
    /// Four ".." steps up from the test binaries' folder. If the build output depth changes,
    /// stubs/bin is no longer found.
    /// </summary>
    private static readonly string RepoRoot =
        Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

    private readonly string _workDir = Path.Combine(Path.GetTempPath(), "creditlock-setup-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The current directory and PATH are process-wide, so they are saved here and restored in
    /// Dispose; the assembly-wide DisableTestParallelization keeps other tests from running while
    /// they are changed.
    /// </summary>
    private readonly string _savedDir = Environment.CurrentDirectory;
    private readonly string? _savedPath = Environment.GetEnvironmentVariable("PATH");
    private readonly PanelApiStub _api;

    public SetupTests()
    {
        Directory.CreateDirectory(_workDir);
        Environment.CurrentDirectory = _workDir;
        // Prepending makes the sc.exe in stubs/bin win over any other on PATH. The first test
        // looks for its "sc.exe start" log line.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "bin") + Path.PathSeparator + _savedPath);
        // Binding to port 0 lets the OS choose a free loopback port. The listener is stopped again
        // so PanelApiStub can bind that same port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        _api = new PanelApiStub(port, [Code]);
    }

    public void Dispose()
    {
        _api.Dispose();
        Environment.CurrentDirectory = _savedDir;
        Environment.SetEnvironmentVariable("PATH", _savedPath);
        Directory.Delete(_workDir, recursive: true);
        // Clears the machine-wide CreditLock data folder so credentials or branding from one test
        // are not seen by the next.
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CreditLock");
        if (Directory.Exists(data))
        {
            Directory.Delete(data, recursive: true);
        }
    }

    [Fact]
    public async Task RunAsync_InstallsEnrollsAndShowsBranding()
    {
        var log = new List<string>();
        BrandingPreview? preview = null;
        // The first callback collects log lines; the second keeps the BrandingPreview the engine
        // reports.
        var engine = new InstallerEngine(log.Add, b => preview = b);

        var result = await engine.RunAsync(_api.BaseUrl, "ws://127.0.0.1", EnrollmentCodeFormat.Normalize(Code), CancellationToken.None);

        Assert.True(result.Success, result.Message);
        var credentials = JsonSerializer.Deserialize<DeviceCredentials>(File.ReadAllText(result.CredentialsPath))!;
        Assert.Equal(result.DeviceId, credentials.DeviceId);
        Assert.NotEmpty(credentials.DeviceToken);
        // Resolve(null) has no config value, so unless COMMAND_SIGNING_SECRET is set it must read
        // the secret from the credentials file. This checks the file was written where the
        // resolver looks.
        Assert.Equal(credentials.CommandSigningSecret, SigningSecretResolver.Resolve(null));
        foreach (var file in new[] { "CreditLock.Agent.Service.exe", "CreditLock.Agent.LockUI.exe", "appsettings.json" })
        {
            Assert.True(File.Exists(Path.Combine(InstallerEngine.InstallDirectory, file)), file);
        }

        Assert.Equal("Financiera Demo", preview!.CompanyName);
        // The logo bytes come from the CompanyLogoUrl in the enroll response, which the server
        // answers with a generated PNG.
        Assert.NotEmpty(preview.LogoBytes!);
        Assert.Contains(log, line => line.StartsWith("sc.exe start", StringComparison.Ordinal));
    }

    [Fact]
    public async Task RunAsync_WithoutServiceControlStillInstallsWithWarning()
    {
        // PATH now holds only the empty work folder, so sc.exe cannot be found. The run reports
        // failure naming sc.exe, yet the credentials file must already exist.
        Environment.SetEnvironmentVariable("PATH", _workDir);
        var engine = new InstallerEngine(_ => { }, _ => { });

        var result = await engine.RunAsync(_api.BaseUrl, "ws://127.0.0.1", EnrollmentCodeFormat.Normalize(Code), CancellationToken.None);

        Assert.False(result.Success);
        Assert.Contains("sc.exe", result.Message);
        Assert.True(File.Exists(result.CredentialsPath));
    }

    [Fact]
    public async Task RunAsync_UnknownCodeThrowsWithServerMessage()
    {
        var engine = new InstallerEngine(_ => { }, _ => { });

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            engine.RunAsync(_api.BaseUrl, "ws://127.0.0.1", "00000000-00000000-00000000", CancellationToken.None));

        Assert.Contains("404", ex.Message);
        Assert.Contains("Codigo de instalacion no valido", ex.Message);
    }

    [Fact]
    public void Verify_BuiltExeFindsEmbeddedPayload()
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CreditLock.Agent.Setup.exe");
        // Needs mono on PATH. The verify mode reports through its exit code and a log file in the
        // temp folder, not through stdout.
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --verify") { UseShellExecute = false })!;
        process.WaitForExit();

        Assert.Equal(0, process.ExitCode);
        Assert.Contains("OK:", File.ReadAllText(Path.Combine(Path.GetTempPath(), "creditlock-setup-verify.log")));
    }
}
