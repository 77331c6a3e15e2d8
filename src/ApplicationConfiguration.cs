using System.Windows.Forms;

namespace FenleDor;

/// <summary>
/// What the .NET 6+ WinForms source generator would write for <c>ApplicationConfiguration.Initialize()</c>.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
