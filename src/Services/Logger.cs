/*
 * Writes local-time, level-tagged lines to the log file, recreating its folder before each write
 * and swallowing any failure.
 */
namespace FenleDor.Services;

/// <summary>Append-only plain-text log at <see cref="Config.LogPath"/>.</summary>
internal static class Logger
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
        try
        {
            string? dir = Path.GetDirectoryName(Config.LogPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Only the append is locked, so threads of this process cannot interleave partial
            // lines in the file.
            lock (Gate) File.AppendAllText(Config.LogPath, line + Environment.NewLine);
        }
        catch
        {
            // Logging must never crash the launcher.
        }
    }
}
