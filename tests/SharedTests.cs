/*
 * Unit tests for the shared agent code: enrollment code normalization, device IDs, the lookup
 * order for the signing secret, the branding cache and AgentJson. The secret tests work in a
 * per-instance temp folder passed as dataDir. BrandingStore writes to its own fixed folders, so
 * Dispose deletes the parent of BrandingDirectory after each test. Parallelization is off for the
 * whole assembly because these tests share those files and environment variables.
 */
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using CreditLock.Agent.Shared.Branding;
using CreditLock.Agent.Shared.Crypto;
using CreditLock.Agent.Shared.Enrollment;
using CreditLock.Agent.Shared.Models;
using CreditLock.Agent.Shared.Protocol;
using Xunit;

// The tests share the branding cache, the credentials file and the environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CreditLock.Agent.Tests;

public sealed class SharedTests : IDisposable
{
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "creditlock-test-" + Guid.NewGuid().ToString("N"));

    public SharedTests()
    {
        Directory.CreateDirectory(_dataDir);
    }

    public void Dispose()
    {
        Directory.Delete(_dataDir, recursive: true);
        // Without this, cached meta would leak between tests. For example, meta left at version 4
        // would make the logo test's version-2 download never happen.
        var data = Path.GetDirectoryName(BrandingStore.BrandingDirectory)!;
        if (Directory.Exists(data))
        {
            Directory.Delete(data, recursive: true);
        }
    }

    [Fact]
    public void Normalize_GivesCanonicalCodeAndRejectsBlankOrDeviceId()
    {
        // Surrounding blanks are trimmed, letters are uppercased and inner separators dropped,
        // then the 24 hex digits are regrouped in eights. So "ef56-7890" becomes "EF567890".
        Assert.Equal("ABCD1234-EF567890-11223344", EnrollmentCodeFormat.Normalize(" abcd1234 ef56-7890 11223344 "));
        Assert.Throws<InvalidOperationException>(() => EnrollmentCodeFormat.Normalize("  "));
        // A generated 32-hex device ID is refused as well, so a device ID cannot pass as an
        // install code.
        Assert.Throws<InvalidOperationException>(() => EnrollmentCodeFormat.Normalize(DeviceIdGenerator.Create()));
    }

    [Fact]
    public void DeviceIdGenerator_GivesRandom32LowercaseHex()
    {
        var id = DeviceIdGenerator.Create();
        Assert.Matches(new Regex("^[0-9a-f]{32}$"), id);
        Assert.NotEqual(id, DeviceIdGenerator.Create());
    }

    [Fact]
    public void Resolve_TakesEnvironmentThenConfigThenCredentialsFile()
    {
        var saved = Environment.GetEnvironmentVariable("COMMAND_SIGNING_SECRET");
        var path = SigningSecretResolver.CredentialsPath(_dataDir);
        // The padding shows that every source is trimmed before use.
        File.WriteAllText(path, "{\"commandSigningSecret\":\" from-file \"}");
        try
        {
            Environment.SetEnvironmentVariable("COMMAND_SIGNING_SECRET", " from-env ");
            // The environment variable wins over both the config value and the file.
            Assert.Equal("from-env", SigningSecretResolver.Resolve(" from-config ", _dataDir));
            Environment.SetEnvironmentVariable("COMMAND_SIGNING_SECRET", null);
            Assert.Equal("from-config", SigningSecretResolver.Resolve(" from-config ", _dataDir));
            // A whitespace-only config value counts as missing, so the file's secret is used.
            Assert.Equal("from-file", SigningSecretResolver.Resolve(" ", _dataDir));

            File.WriteAllText(path, "{not json");
            // An unparsable credentials file yields null instead of throwing.
            Assert.Null(SigningSecretResolver.Resolve(null, _dataDir));
        }
        finally
        {
            // Restored in finally so a failed assert does not leave the variable set; a set value
            // would change what Resolve returns in SetupTests.
            Environment.SetEnvironmentVariable("COMMAND_SIGNING_SECRET", saved);
        }
    }

    [Fact]
    public void BrandingMeta_RoundTripsWithFixedProviderAndCorruptFileIsNull()
    {
        BrandingStore.SaveMeta(new CompanyBrandingInfo
        {
            CompanyName = "Prestamos Sur",
            CompanyLogoVersion = 4,
            Provider = new SystemProviderInfo { ProductName = "Otro" },
        });

        var loaded = BrandingStore.LoadMeta();
        Assert.Equal("Prestamos Sur", loaded!.CompanyName);
        Assert.Equal(4, loaded.CompanyLogoVersion);
        // The saved provider "Otro" is not what comes back: LoadMeta returns the very
        // FixedProvider instance.
        Assert.Same(BrandingStore.FixedProvider, loaded.Provider);

        File.WriteAllText(BrandingStore.MetaPath, "{corrupt");
        Assert.Null(BrandingStore.LoadMeta());
    }

    [Fact]
    public async Task DownloadLogo_OnlyWhenNewerAndKeepsOldLogoOnEmptyBody()
    {
        var handler = new LogoHandler { Body = [1, 2, 3] };
        using var http = new HttpClient(handler);
        var branding = new CompanyBrandingInfo { CompanyLogoUrl = "http://logo.test/logo", CompanyLogoVersion = 2 };

        // No meta exists yet, so the logo is fetched and saved and version 2 is recorded.
        await BrandingStore.DownloadLogoIfNeededAsync(http, branding);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(BrandingStore.LogoPath));
        Assert.Equal(2, BrandingStore.LoadMeta()!.CompanyLogoVersion);

        await BrandingStore.DownloadLogoIfNeededAsync(http, branding);
        // The same version 2 does not send a second request.
        Assert.Equal(1, handler.Calls);

        handler.Body = [];
        branding.CompanyLogoVersion = 3;
        // Version 3 is newer, so a request is made. The empty body leaves the old logo file and
        // version 2 in place, so a later call will fetch again.
        await BrandingStore.DownloadLogoIfNeededAsync(http, branding);
        Assert.Equal(2, handler.Calls);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(BrandingStore.LogoPath));
        Assert.Equal(2, BrandingStore.LoadMeta()!.CompanyLogoVersion);
    }

    [Fact]
    public void AgentJson_WritesCamelCaseWithoutNullsAndReadsAnyCase()
    {
        // Names are camelCased and the null WsUrl is left out entirely.
        Assert.Equal("{\"deviceId\":\"d1\"}", AgentJson.Serialize(new { DeviceId = "d1", WsUrl = (string?)null }));

        // Property names match regardless of case. Type keeps the text as sent, which must equal
        // AgentEventTypes.Ping.
        var envelope = AgentJson.DeserializeEnvelope("{\"TYPE\":\"PING\",\"Payload\":{\"seq\":7}}");
        Assert.Equal(AgentEventTypes.Ping, envelope!.Type);
        Assert.Equal(7, envelope.Payload!.Value.GetProperty("seq").GetInt32());

        // A JSON null gives a null envelope, while truncated JSON throws.
        Assert.Null(AgentJson.DeserializeEnvelope("null"));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => AgentJson.DeserializeEnvelope("{\"type\":"));
    }

    private sealed class LogoHandler : HttpMessageHandler
    {
        public byte[] Body { get; set; } = [];

        public int Calls { get; private set; }

        /// <summary>
        /// Ignores the request; every call counts and returns 200 with the current Body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Calls++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Body) });
        }
    }
}
