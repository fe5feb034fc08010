/*
 * Entry point of the Setup exe. With --verify it checks the embedded payload without any UI and
 * returns an exit code; otherwise it requires an elevated administrator and runs MainForm.
 */
using System.Security.Principal;
using System.Windows.Forms;

namespace CreditLock.Agent.Setup;

internal static class Program
{
    /// <summary>
    /// Windows Forms and its dialogs need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // --verify is checked before UI setup and before the admin check, so it runs unattended
        // and without elevation.
        if (args.Any(a => a.Equals("--verify", StringComparison.OrdinalIgnoreCase)))
        {
            return VerifyPayload();
        }

        ApplicationConfiguration.Initialize();

        // Under UAC an administrator's unelevated token fails this check, so starting without "Run
        // as administrator" returns 1.
        if (!IsAdministrator())
        {
            MessageBox.Show(
                "CreditLock Agent Setup debe ejecutarse como Administrador.\n\n" +
                "Clic derecho en el instalador → Ejecutar como administrador.",
                "CreditLock Setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return 1;
        }

        Application.Run(new MainForm());
        return 0;
    }

    /// <summary>
    /// Exit codes are 0 for a complete package, 2 for no payload, 3 for a missing service or lock
    /// UI exe, and 4 for any exception. Result lines go to a fixed file in the temp folder, which
    /// is overwritten on each run.
    /// </summary>
    private static int VerifyPayload()
    {
        var log = Path.Combine(Path.GetTempPath(), "creditlock-setup-verify.log");
        var lines = new List<string>();
        try
        {
            if (!PayloadStore.HasEmbeddedPayload)
            {
                lines.Add("FAIL: el ejecutable no contiene agent-payload.zip");
                File.WriteAllLines(log, lines);
                return 2;
            }

            // A new GUID for each run keeps concurrent or leftover verify folders apart.
            var tempDir = Path.Combine(Path.GetTempPath(), "creditlock-verify-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Extract's own summary line is collected into the same list.
                var count = PayloadStore.Extract(tempDir, lines.Add);
                var svc = Path.Combine(tempDir, "CreditLock.Agent.Service.exe");
                var ui = Path.Combine(tempDir, "CreditLock.Agent.LockUI.exe");
                if (!File.Exists(svc) || !File.Exists(ui))
                {
                    lines.Add("FAIL: faltan binarios en el paquete embebido");
                    File.WriteAllLines(log, lines);
                    return 3;
                }

                lines.Add($"OK: {count} archivos, Service.exe y LockUI.exe presentes");
                File.WriteAllLines(log, lines);
                return 0;
            }
            finally
            {
                // Cleanup failures are ignored so they cannot change the exit code.
                try
                {
                    Directory.Delete(tempDir, recursive: true);
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            lines.Add("FAIL: " + ex.Message);
            // Writing the log may itself be what failed, so this second write is guarded too.
            try
            {
                File.WriteAllLines(log, lines);
            }
            catch
            {
            }

            return 4;
        }
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
