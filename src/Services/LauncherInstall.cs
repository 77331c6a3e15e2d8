using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace FenleDor.Services;

/// <summary>
/// Keeps the launcher runnable from a fixed path instead of inside a
/// launcher update folder or a one-click bootstrap temp dir.
/// </summary>
internal static class LauncherInstall
{
    public const string ShortcutFileName = "BrinoDor.lnk";

    /// <summary>
    /// Copies this EXE to AppData when it is missing there or older, notifies when a
    /// copy cannot be written, and starts the AppData launcher. Returns true when the
    /// current process should exit; false when the current instance should continue.
    /// Debug builds and non-single-file publishes skip migration (dev + dotnet run).
    /// </summary>
    public static bool TryRelaunchFromAppData(string[] args)
    {
        // IDE / dotnet run / Rider Run: keep one process. Migration is only for
        // published single-file builds (bootstrap or Update launcher.exe).
        if (System.Diagnostics.Debugger.IsAttached || !IsPublishedSingleFile())
            return false;

        string? currentExe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(currentExe)) return false;

        string target = Config.InstalledLauncherExePath;
        // Comparing full, case-insensitive paths stops the AppData copy from relaunching itself in
        // a loop.
        if (PathsEqual(currentExe, target)) return false; // already running from AppData

        try
        {
            Directory.CreateDirectory(Config.DefaultInstallRoot);
            // Replace AppData only when this copy is newer (or it is missing).
            if (!File.Exists(target)
                || CompareProductVersions(ProductVersionOf(currentExe), ProductVersionOf(target)) > 0)
            {
                File.Copy(currentExe, target, overwrite: true);
                Logger.Info($"Installed launcher to {target}");
            }
            else
            {
                Logger.Info($"Opening the launcher already installed at {target}");
            }

            // UseShellExecute = false lets ArgumentList pass each original argument through
            // unchanged, with its own quoting.
            var psi = new ProcessStartInfo
            {
                FileName = target,
                WorkingDirectory = Config.DefaultInstallRoot,
                UseShellExecute = false
            };
            foreach (string arg in args) psi.ArgumentList.Add(arg);

            if (Process.Start(psi) == null)
                throw new InvalidOperationException($"Failed to start {target}");

            // Returns true only once the AppData process has started; the caller is expected to
            // exit then.
            return true; // stale bootstrap/update exe hands off and exits
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not install the launcher into AppData: " + ex.Message);
            MessageBox.Show(
                "Could not copy the launcher into:\n" + target + "\n\n" + ex.Message,
                "BrinoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // On failure the current instance keeps running from where it is, after the user has
            // been warned.
            return false;
        }
    }

    /// <summary>
    /// Creates `BrinoDor.lnk` on the current user's Desktop and in their Start
    /// menu Programs folder. Targets the fixed AppData EXE.
    /// </summary>
    public static IReadOnlyList<string> CreateUserShortcuts()
    {
        var notes = new List<string>();
        string target = Config.InstalledLauncherExePath;
        // Shortcuts point only at the AppData EXE, so none are made before that copy exists.
        if (!File.Exists(target))
        {
            notes.Add("Shortcuts were not created because the launcher is not in AppData yet.");
            return notes;
        }

        TryCreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Desktop", target, notes);
        TryCreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Start menu", target, notes);
        return notes;
    }

    /// <summary>
    /// Creates the link's folder if needed and overwrites any existing link of that name.
    /// </summary>
    internal static void WriteShortcut(string linkPath, string targetExe)
    {
        string? dir = Path.GetDirectoryName(linkPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // WScript.Shell avoids a Windows-only P/Invoke/COM assembly surface on
        // the net10 target; icon comes from the linked EXE's embedded resource.
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell is not available."))
            ?? throw new InvalidOperationException("Could not create WScript.Shell.");
        try
        {
            dynamic dynShell = shell;
            dynamic shortcut = dynShell.CreateShortcut(linkPath);
            shortcut.TargetPath = targetExe;
            shortcut.WorkingDirectory = Path.GetDirectoryName(targetExe) ?? Config.DefaultInstallRoot;
            // 1 is the normal-window style.
            shortcut.WindowStyle = 1;
            shortcut.Description = "BrinoDor";
            // ",0" selects the first icon resource of the EXE.
            shortcut.IconLocation = targetExe + ",0";
            shortcut.Save();
        }
        finally
        {
            // The COM object may not implement IDisposable, in which case it is left for the
            // runtime to release.
            if (shell is IDisposable d) d.Dispose();
        }
    }

    internal static int CompareProductVersions(string left, string right) =>
        ParseVersion(left).CompareTo(ParseVersion(right));

    /// <summary>
    /// Failures become user-facing notes instead of exceptions, so one failed folder does not stop
    /// the other shortcut.
    /// </summary>
    private static void TryCreateShortcut(string? folder, string label, string exe, List<string> notes)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            notes.Add($"Could not find the {label} folder.");
            return;
        }
        string link = Path.Combine(folder, ShortcutFileName);
        try
        {
            WriteShortcut(link, exe);
            notes.Add($"{label} shortcut: {link}");
        }
        catch (Exception ex)
        {
            notes.Add($"Could not create the {label} shortcut: {ex.Message}");
        }
    }

    /// <summary>
    /// Single-file publishes have an empty executing-assembly path; debugger/dev
    /// builds resolve a real .dll/.exe under the output folder.
    /// </summary>
    private static bool IsPublishedSingleFile()
    {
        string? loc = System.Reflection.Assembly.GetExecutingAssembly().Location;
        // Single-file bundles report an empty Location for assemblies loaded from the bundle.
        return string.IsNullOrEmpty(loc);
    }

    private static string ProductVersionOf(string path) => FileVersionInfo.GetVersionInfo(path).ProductVersion ?? "";

    private static bool PathsEqual(string left, string right) =>
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    internal static Version ParseVersion(string? text) =>
        VersionUtil.TryParse(text ?? "", out var v)
            ? new Version(Math.Max(v.Major, 0), Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : new Version(0, 0, 0, 0);
}
