using System.Windows.Forms;

namespace CreditLock.Agent.Setup;

/// <summary>
/// What the WinForms project template generates on newer .NET; net48 has none.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
