// Stand-in for the panel's API, the server that enrolls devices and commands them, which is not
// in this repo. It only enrolls: POST /api/devices/enroll with one of the install codes it was
// started with, and GET /api/branding/logo for the lender's logo. For running the Setup here.
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CreditLock.Agent.Shared.Enrollment;
using CreditLock.Agent.Shared.Models;
using CreditLock.Agent.Shared.Protocol;

namespace CreditLock.Agent.ApiStub;

internal static class Program
{
    /// <summary>
    /// Usage: CreditLock.Agent.ApiStub.exe [--port N] CODE... (port 3000 by default).
    /// </summary>
    private static void Main(string[] args)
    {
        var port = 3000;
        var codes = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length)
            {
                port = int.Parse(args[++i]);
            }
            else
            {
                codes.Add(args[i]);
            }
        }

        using var api = new PanelApiStub(port, codes);
        Console.WriteLine($"API de prueba en {api.BaseUrl}, codigos: {string.Join(", ", codes)}");
        Thread.Sleep(Timeout.Infinite);
    }
}

/// <summary>
/// Listens on 127.0.0.1 until disposed and answers one request at a time.
/// </summary>
public sealed class PanelApiStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly HashSet<string> _codes;
    private readonly byte[] _logo = DrawLogo();

    public PanelApiStub(int port, IEnumerable<string> codes)
    {
        _codes = new HashSet<string>(codes.Select(EnrollmentCodeFormat.Normalize));
        BaseUrl = $"http://127.0.0.1:{port}/api";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            using var response = context.Response;
            var (status, type, body) = Answer(context.Request);
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }

    private (int Status, string Type, byte[] Body) Answer(HttpListenerRequest request)
    {
        var route = request.HttpMethod + " " + request.Url!.AbsolutePath;
        if (route == "GET /api/branding/logo")
        {
            return (200, "image/png", _logo);
        }

        if (route != "POST /api/devices/enroll")
        {
            return Json(404, new { message = "Ruta no encontrada: " + route });
        }

        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var enroll = JsonSerializer.Deserialize<JsonElement>(reader.ReadToEnd());
        var code = enroll.TryGetProperty("enrollmentCode", out var c) ? c.GetString() : null;
        if (code is null || !_codes.Contains(code))
        {
            return Json(404, new { message = "Codigo de instalacion no valido o ya usado." });
        }

        return Json(200, new EnrollmentResponse
        {
            DeviceDbId = Guid.NewGuid().ToString(),
            DeviceId = enroll.TryGetProperty("deviceId", out var d) ? d.GetString() ?? string.Empty : string.Empty,
            DeviceToken = NewSecret(),
            CommandSigningSecret = NewSecret(),
            Branding = new CompanyBrandingInfo
            {
                CompanyName = "Financiera Demo",
                CompanyLogoUrl = BaseUrl + "/branding/logo",
                CompanyLogoVersion = 1,
            },
        });
    }

    private static (int, string, byte[]) Json(int status, object value) =>
        (status, "application/json", Encoding.UTF8.GetBytes(AgentJson.Serialize(value)));

    private static string NewSecret()
    {
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// A blank placeholder logo.
    /// </summary>
    private static byte[] DrawLogo()
    {
        using var bitmap = new Bitmap(168, 56);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.SteelBlue);
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
}
