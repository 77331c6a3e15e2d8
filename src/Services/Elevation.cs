using System.Diagnostics;
using System.Security.Principal;

namespace FenleDor.Services;

/// <summary>
/// UAC elevation helpers for writing to an install root under Program Files.
/// </summary>
internal static class Elevation
{
    /// <summary>True when the current process token is in the Administrators group.</summary>
    public static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// True when the install root sits under a known Program Files tree, i.e. the
    /// launcher cannot write there without elevation on a default Windows install.
    /// </summary>
    public static bool InstallRootNeedsAdmin()
    {
        // A trailing separator on both sides keeps "Program Files" from matching a sibling such as
        // "Program FilesX".
        string root = Path.GetFullPath(Config.InstallRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string pf = Environment.GetFolderPath(special);
            // An empty result means the folder is not defined for this process, so skip it.
            if (string.IsNullOrEmpty(pf)) continue;
            pf = Path.GetFullPath(pf).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            // Windows paths are case-insensitive, hence OrdinalIgnoreCase.
            if (root.StartsWith(pf, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Re-launches this executable with a UAC runas prompt, preserving the current
    /// --install/--url choices. Returns true when the elevated process started.
    /// </summary>
    public static bool RelaunchElevated()
    {
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;

        // Persist first so the elevated instance picks up the same install root.
        Config.SaveLauncherConfig();

        string args = $"--install \"{Config.InstallRoot}\" --url \"{Config.UpdateBaseUrl.TrimEnd('/')}\"";
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas"
            });
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Win32Exception is also thrown for other start failures, which return false the same
            // way.
            return false; // user cancelled UAC
        }
    }
}
