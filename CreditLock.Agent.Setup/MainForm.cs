/*
 * Windows Forms front end of the setup. It prefills the API URL, WebSocket URL and enrollment code
 * from setup.config.json, and on Install hands them to InstallerEngine.RunAsync with Log and
 * ShowBranding as callbacks. Those callbacks may arrive off the UI thread, so both marshal
 * themselves back with BeginInvoke before touching controls. InstallAsync owns the
 * CancellationTokenSource for one install, and the Cancel button uses it when set before closing
 * the form. The outcome is reported in three places: the log box, the status label's text and
 * colour, and a message box.
 */
using System.Drawing;
using System.Windows.Forms;
using CreditLock.Agent.Shared.Enrollment;

namespace CreditLock.Agent.Setup;

public sealed class MainForm : Form
{
    private readonly TextBox _apiBox;
    private readonly TextBox _wsBox;
    private readonly TextBox _codeBox;
    private readonly TextBox _logBox;
    private readonly Label _status;
    private readonly Button _installBtn;
    private readonly PictureBox _companyLogo;
    private readonly Label _companyName;
    /// <summary>
    /// Non-null only while an install runs; InstallAsync creates it and clears it in its finally
    /// block.
    /// </summary>
    private CancellationTokenSource? _cts;

    public MainForm()
    {
        // A missing or unreadable setup.config.json gives the defaults, so the text fields always
        // get a starting value.
        var cfg = InstallerEngine.LoadConfigOrDefault();
        var versionStr = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

        Text = "CreditLock Agent Setup";
        Width = 640;
        Height = 560;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(16, 26, 36);
        ForeColor = Color.WhiteSmoke;
        Font = new Font("Segoe UI", 9.5f);

        var title = new Label
        {
            Text = "CreditLock",
            Font = new Font("Segoe UI Semibold", 22, FontStyle.Bold),
            ForeColor = Color.FromArgb(100, 190, 255),
            AutoSize = true,
            Location = new Point(24, 16),
        };
        var subtitle = new Label
        {
            Text = $"Agent Setup v{versionStr}  ·  Codigo de 24 caracteres del panel Equipos",
            AutoSize = true,
            Location = new Point(26, 52),
            ForeColor = Color.FromArgb(180, 195, 210),
        };
        var hint = new Label
        {
            Text = "Pegue el codigo de instalacion generado en el panel Equipos.\nNo use el ID de equipo (32 hex) ni secretos del servidor.",
            Location = new Point(26, 78),
            Width = 580,
            Height = 40,
            ForeColor = Color.FromArgb(150, 165, 180),
        };

        // The logo and name sit at the top right and stay hidden until ShowBranding receives the
        // lender's data.
        _companyLogo = new PictureBox
        {
            Location = new Point(438, 14),
            Size = new Size(168, 56),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Visible = false,
        };
        _companyName = new Label
        {
            Location = new Point(438, 74),
            Width = 168,
            Height = 20,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(190, 205, 220),
            Visible = false,
        };

        Controls.Add(title);
        Controls.Add(subtitle);
        Controls.Add(hint);
        Controls.Add(_companyLogo);
        Controls.Add(_companyName);

        // Each caption sits 18 pixels above its text box, e.g. top 128 for the caption and 146 for
        // the box.
        Controls.Add(MakeLabel("ApiBaseUrl", 128));
        _apiBox = MakeField(146, cfg.ApiBaseUrl);
        Controls.Add(_apiBox);

        Controls.Add(MakeLabel("WsBaseUrl", 180));
        _wsBox = MakeField(198, cfg.WsBaseUrl);
        Controls.Add(_wsBox);

        Controls.Add(MakeLabel("Codigo de instalacion (24 caracteres, del panel Equipos)", 232));
        _codeBox = MakeField(250, cfg.EnrollmentCode);
        // The placeholder shows only while the box is empty, that is, when setup.config.json
        // supplied no code.
        _codeBox.PlaceholderText = "XXXXXXXX-XXXXXXXX-XXXXXXXX";
        Controls.Add(_codeBox);

        _installBtn = new Button
        {
            Text = "Instalar y enrolar",
            Location = new Point(26, 296),
            Width = 180,
            Height = 38,
            BackColor = Color.FromArgb(35, 120, 190),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
        };
        _installBtn.FlatAppearance.BorderSize = 0;
        // Nothing awaits this lambda, so InstallAsync handles the install's exceptions itself
        // instead of letting them reach the message loop.
        _installBtn.Click += async (_, _) => await InstallAsync();

        var cancelBtn = new Button
        {
            Text = "Cancelar",
            Location = new Point(220, 296),
            Width = 110,
            Height = 38,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(50, 60, 75),
            ForeColor = Color.WhiteSmoke,
        };
        cancelBtn.FlatAppearance.BorderSize = 0;
        cancelBtn.Click += (_, _) =>
        {
            // Cancelling matters only while RunAsync is awaiting the network; the form closes
            // either way.
            _cts?.Cancel();
            Close();
        };

        // This checks only whether the file exists. A file that fails to parse still shows the
        // "detected" text while the fields hold the defaults.
        _status = new Label
        {
            Text = File.Exists(Path.Combine(InstallerEngine.PackageDirectory, "setup.config.json"))
                ? "setup.config.json detectado (codigo de instalacion precargado si existe)."
                : "Listo. Opcional: coloque setup.config.json junto al Setup.exe",
            Location = new Point(26, 344),
            Width = 580,
            Height = 24,
            ForeColor = Color.FromArgb(150, 200, 150),
        };

        _logBox = new TextBox
        {
            Location = new Point(26, 372),
            Width = 580,
            Height = 90,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            BackColor = Color.FromArgb(10, 16, 22),
            ForeColor = Color.FromArgb(200, 220, 230),
            BorderStyle = BorderStyle.FixedSingle,
        };

        var footer = new Label
        {
            Text = "Proveedor del servicio: Servicios Norte · www.serviciosnorte.example",
            Location = new Point(26, 470),
            Width = 580,
            Height = 20,
            ForeColor = Color.FromArgb(130, 145, 160),
        };

        Controls.Add(_installBtn);
        Controls.Add(cancelBtn);
        Controls.Add(_status);
        Controls.Add(_logBox);
        Controls.Add(footer);

        // This later assignment sets the height the form opens with.
        Height = 540;
        // Pressing Enter in any field starts the install.
        AcceptButton = _installBtn;
    }

    private static Label MakeLabel(string text, int top) => new()
    {
        Text = text,
        AutoSize = true,
        Location = new Point(26, top),
        ForeColor = Color.FromArgb(190, 200, 210),
    };

    /// <summary>
    /// With password set, the typed text is masked with the system password character; a null value
    /// gives an empty box.
    /// </summary>
    private static TextBox MakeField(int top, string? value, bool password = false)
    {
        var box = new TextBox
        {
            Location = new Point(26, top),
            Width = 580,
            Text = value ?? "",
            BackColor = Color.FromArgb(28, 38, 50),
            ForeColor = Color.WhiteSmoke,
            BorderStyle = BorderStyle.FixedSingle,
        };
        if (password)
        {
            box.UseSystemPasswordChar = true;
        }

        return box;
    }

    private void Log(string line)
    {
        // Engine callbacks run on whichever thread the await resumed on. BeginInvoke queues the
        // same call on the UI thread without blocking the engine.
        if (InvokeRequired)
        {
            BeginInvoke(() => Log(line));
            return;
        }

        _logBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
    }

    private void ShowBranding(BrandingPreview branding)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => ShowBranding(branding));
            return;
        }

        _companyName.Text = branding.CompanyName;
        _companyName.Visible = true;
        // The hint label, added earlier, would lie over the name.
        _companyName.BringToFront();

        // A null or empty logo leaves any earlier image and its visibility unchanged; only the
        // name is updated.
        if (branding.LogoBytes is { Length: > 0 })
        {
            try
            {
                // GDI+ reads the stream for the image's whole lifetime, so it is left open; it holds
                // only the managed bytes and goes with the image.
                var stream = new MemoryStream(branding.LogoBytes);
                // The earlier image is disposed before it is replaced, so its GDI+ resources are
                // not held until finalization.
                _companyLogo.Image?.Dispose();
                _companyLogo.Image = Image.FromStream(stream);
                _companyLogo.Visible = true;
            }
            catch
            {
                // Bytes that GDI+ cannot decode throw here; the logo is hidden and the name stays
                // visible.
                _companyLogo.Visible = false;
            }
        }
    }

    private async Task InstallAsync()
    {
        // Disabling the button keeps a second install from starting while this one is awaiting.
        _installBtn.Enabled = false;
        _cts = new CancellationTokenSource();
        _status.ForeColor = Color.FromArgb(200, 200, 120);
        _status.Text = "Instalando...";
        _logBox.Clear();

        try
        {
            // Normalize runs inside the try, so anything it throws is reported like any other
            // install error.
            var code = EnrollmentCodeFormat.Normalize(_codeBox.Text);
            var engine = new InstallerEngine(Log, ShowBranding);
            // There is no ConfigureAwait here, so the continuation returns to the UI thread and
            // the code below can touch controls directly.
            var result = await engine.RunAsync(
                _apiBox.Text,
                _wsBox.Text,
                code,
                _cts.Token);

            Log(result.Message);
            // DeviceId comes from the panel's reply and may be absent.
            if (!string.IsNullOrWhiteSpace(result.DeviceId))
            {
                Log("device_id: " + result.DeviceId);
            }

            Log("Credenciales: " + result.CredentialsPath);

            // Success false still means the agent was installed and enrolled and only the service
            // step failed, hence a warning rather than an error.
            if (result.Success)
            {
                _status.ForeColor = Color.FromArgb(140, 220, 150);
                _status.Text = "OK — revise ONLINE en https://panel.example/";
                MessageBox.Show(
                    "Instalacion completada.\n\n"
                    + (string.IsNullOrWhiteSpace(result.DeviceId) ? "" : "device_id: " + result.DeviceId + "\n\n")
                    + "Revise en el panel https://panel.example/ que el equipo aparece ONLINE."
                    + "\nServicio: CreditLock Agent",
                    "CreditLock Setup",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else
            {
                _status.ForeColor = Color.Goldenrod;
                _status.Text = "Instalado con avisos — revise el log.";
                MessageBox.Show(result.Message, "CreditLock Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (OperationCanceledException)
        {
            // HttpClient reports its timeout as a TaskCanceledException, which is an
            // OperationCanceledException, so it is shown here too.
            _status.Text = "Cancelado.";
            _status.ForeColor = Color.Salmon;
        }
        catch (Exception ex)
        {
            // Enrollment rejections, a missing payload and unsafe zip entries all end here, with
            // the exception text written to the log and shown in a dialog.
            Log("ERROR: " + ex.Message);
            _status.Text = "Error en la instalacion.";
            _status.ForeColor = Color.Salmon;
            MessageBox.Show(ex.Message, "CreditLock Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _installBtn.Enabled = true;
            // Clearing _cts means a later Cancel click finds null instead of a disposed source.
            _cts?.Dispose();
            _cts = null;
        }
    }
}
