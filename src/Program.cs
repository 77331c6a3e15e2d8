/*
 * Loads the saved launcher settings, then lets command-line arguments override them. `--url`/`-u`
 * changes the update base URL for this run only. `--install`/`-i` changes the install root and
 * saves it. It then either exits early, when `TryRelaunchFromAppData` reports true, or runs
 * `MainForm`.
 */
using System.Windows.Forms;

namespace FenleDor
{
    static class Program
    {
        // STAThread is required for the WinForms shell; it can't live on MainForm.
        [STAThread]
        static void Main(string[] args)
        {
            Config.LoadLauncherConfig();

            // A flag given as the last argument has no value and is ignored. `i++` skips the value
            // just consumed.
            for (int i = 0; i < args.Length; i++)
            {
                if ((args[i] == "--url" || args[i] == "-u") && i + 1 < args.Length)
                {
                    Config.UpdateBaseUrl = args[i + 1];
                    i++;
                }
                else if ((args[i] == "--install" || args[i] == "-i") && i + 1 < args.Length)
                {
                    Config.InstallRoot = args[i + 1];
                    Config.SaveLauncherConfig();
                    i++;
                }
            }

            ApplicationConfiguration.Initialize();

            if (Services.LauncherInstall.TryRelaunchFromAppData(args))
                return;

            Application.Run(new MainForm());
        }
    }
}
