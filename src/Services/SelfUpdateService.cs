/*
 * Replaces the running launcher executable with a newer build described by a manifest entry.
 * ApplyAndRestartAsync downloads the file into a temp folder, decompresses it when zstd is used,
 * and checks its hashes and size. It then writes and starts a batch script that waits for this
 * process to exit before copying the new executable over the target and relaunching it. The
 * replacement therefore only happens once this process ends. Static helpers decide from the
 * manifest whether an update is offered or required.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using FenleDor.Models;
using ZstdSharp;

namespace FenleDor.Services;

/// <summary>
/// Self-update for the launcher exe: download (optionally zstd, <c>Encoding: zstd</c>),
/// verify with <see cref="HashUtil"/>, report via <see cref="IProgress{T}"/>, then restart.
/// </summary>
internal sealed class SelfUpdateService
{
    private readonly HttpClient _http;

    public SelfUpdateService(HttpClient http) => _http = http;

    // ── Version ──────────────────────────────────────────────────────

    public static string CurrentVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0.0.0" : VersionUtil.Format(v);
        }
    }

    public static string? CurrentExePath => Environment.ProcessPath;

    // ── Decisions ────────────────────────────────────────────────────

    public static bool IsLauncherUpdateAvailable(UpdateManifest manifest)
    {
        var info = manifest.Launcher;
        if (info is null || string.IsNullOrWhiteSpace(info.Version)) return false;
        if (string.IsNullOrWhiteSpace(info.Url) && string.IsNullOrWhiteSpace(info.Sha256)) return false;
        if (string.IsNullOrWhiteSpace(info.Url)) return false;
        // An update is offered only when the entry has both a version and a URL. A higher parsed
        // version counts as newer, and when parsing fails, any text mismatch does.
        return VersionUtil.IsRemoteNewer(info.Version, CurrentVersion);
    }

    public static bool IsBelowMinLauncher(UpdateManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.MinLauncher)) return false;
        // True when the manifest demands a launcher newer than this one; an empty minimum never
        // blocks.
        return VersionUtil.IsRemoteNewer(manifest.MinLauncher, CurrentVersion);
    }

    public string ResolveLauncherUrl(LauncherUpdateInfo info)
    {
        // An empty Url falls back to the fixed exe name under the base URL, and an absolute Url is
        // used as is. A relative one is joined with exactly one slash, so base "x/" and Url
        // "/y.zst" give "x/y.zst".
        if (string.IsNullOrWhiteSpace(info.Url))
            return Config.UpdateBaseUrl.TrimEnd('/') + "/FenleDor.exe";
        if (Uri.TryCreate(info.Url, UriKind.Absolute, out var abs)) return abs.ToString();
        return Config.UpdateBaseUrl.TrimEnd('/') + "/" + info.Url.TrimStart('/');
    }

    /// <summary>
    /// Either an explicit zstd encoding or a .zst URL suffix selects decompression, so Encoding may
    /// be omitted when the URL ends in .zst.
    /// </summary>
    private static bool IsZstd(LauncherUpdateInfo info) =>
        string.Equals(info.Encoding, "zstd", StringComparison.OrdinalIgnoreCase)
        || (!string.IsNullOrWhiteSpace(info.Url)
            && info.Url!.EndsWith(".zst", StringComparison.OrdinalIgnoreCase));

    // ── Apply ────────────────────────────────────────────────────────

    public async Task ApplyAndRestartAsync(LauncherUpdateInfo info, IProgress<PatchProgress>? progress, CancellationToken ct)
    {
        var currentExe = CurrentExePath
            ?? throw new InvalidOperationException("Could not determine the running launcher path.");

        if (!File.Exists(currentExe))
            throw new InvalidOperationException($"Running launcher path does not exist: {currentExe}");

        var url = ResolveLauncherUrl(info);
        var zstd = IsZstd(info);
        // The compressed size is the download estimate only when zstd is used and that size is
        // positive. Otherwise Size, the final exe length, serves as the estimate.
        var downloadExpected = zstd && info.CompressedSize > 0 ? info.CompressedSize : info.Size;

        var tempDir = Path.Combine(Path.GetTempPath(), "FenleDor-update");
        Directory.CreateDirectory(tempDir);
        var wirePath = Path.Combine(tempDir, zstd ? "FenleDor.exe.download.zst" : "FenleDor.exe.download");
        var newExePath = Path.Combine(tempDir, "FenleDor.exe.new");
        var scriptPath = Path.Combine(tempDir, "apply-update.cmd");

        // Removes files left by an earlier attempt, ignoring any failure to delete.
        DeleteQuiet(wirePath);
        DeleteQuiet(newExePath);

        Logger.Info($"Self-update: downloading launcher v{info.Version} from {url}");
        // The first report never carries a zero total; with no known size it uses 1.
        progress?.Report(new PatchProgress(
            $"Downloading launcher v{info.Version}", 1, 1, 0L, downloadExpected > 0 ? downloadExpected : 1L));

        // ResponseHeadersRead lets the body stream to disk with progress per buffer instead of
        // loading the whole file into memory first.
        using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            // Content-Length takes precedence over the manifest estimate. When neither is
            // positive, each report uses the bytes written so far as its total.
            var expected = response.Content.Headers.ContentLength ?? downloadExpected;
            using var remote = await response.Content.ReadAsStreamAsync(ct);
            using var local = File.Create(wirePath);

            var buffer = new byte[81_920];
            long written = 0;
            int read;
            while ((read = await remote.ReadAsync(buffer, ct)) > 0)
            {
                await local.WriteAsync(buffer.AsMemory(0, read), ct);
                written += read;
                progress?.Report(new PatchProgress(
                    $"Downloading launcher v{info.Version}", 1, 1, written, expected > 0 ? expected : written));
            }
        }

        // The compressed hash is checked before decompressing. The Sha256 and Size checks below
        // run on the decompressed exe, so Size must be the uncompressed length.
        if (zstd)
        {
            if (!string.IsNullOrWhiteSpace(info.CompressedSha256))
            {
                var actual = await HashUtil.Sha256FileAsync(wirePath, ct);
                if (!HashUtil.EqualsHex(actual, info.CompressedSha256))
                    throw new InvalidOperationException(
                        $"Launcher compressed hash mismatch. Expected {info.CompressedSha256}, got {actual}.");
            }

            progress?.Report(new PatchProgress("Decompressing launcher", 1, 1, 0L, 1L));
            using (var input = File.OpenRead(wirePath))
            using (var output = File.Create(newExePath))
            {
                await using var decompressor = new DecompressionStream(input);
                await decompressor.CopyToAsync(output, ct);
                await output.FlushAsync(ct);
            }
            DeleteQuiet(wirePath);
        }
        else
        {
            // File.Move throws when the destination exists, so any staged exe is removed first.
            // Unlike DeleteQuiet, this delete throws on failure.
            if (File.Exists(newExePath)) File.Delete(newExePath);
            File.Move(wirePath, newExePath);
        }

        if (!string.IsNullOrWhiteSpace(info.Sha256))
        {
            var actual = await HashUtil.Sha256FileAsync(newExePath, ct);
            if (!HashUtil.EqualsHex(actual, info.Sha256))
                throw new InvalidOperationException(
                    $"Launcher hash mismatch. Expected {info.Sha256}, got {actual}.");
        }

        // A zero or negative Size skips the length check.
        if (info.Size > 0)
        {
            var actualSize = new FileInfo(newExePath).Length;
            if (actualSize != info.Size)
                throw new InvalidOperationException(
                    $"Launcher size mismatch. Expected {info.Size}, got {actualSize}.");
        }

        var targetExePath = currentExe;
        var workDir = Path.GetDirectoryName(targetExePath);
        if (string.IsNullOrEmpty(workDir))
            throw new InvalidOperationException("Could not resolve launcher directory.");

        // Running folder not writable: install to the default install root and relaunch there.
        if (!IsDirectoryWritable(workDir))
        {
            // The executable in the read-only folder is left untouched; only the copy at the
            // default install root is replaced and started.
            Directory.CreateDirectory(Config.DefaultInstallRoot);
            targetExePath = Config.InstalledLauncherExePath;
            workDir = Config.DefaultInstallRoot;
            Logger.Warn($"Cannot write to the running launcher folder; will install the update to {targetExePath}");
        }

        // The process id lets the script poll until this launcher has exited, because the running
        // exe cannot be overwritten while it runs.
        WriteApplyScript(scriptPath, Environment.ProcessId, newExePath, targetExePath, workDir);

        Logger.Info($"Self-update: staging replace {currentExe} → v{info.Version} (target {targetExePath})");
        progress?.Report(new PatchProgress("Restarting launcher…", 1, 1, 1L, 1L));

        // Shell execution lets the .cmd file run through its file association, and the temp folder
        // serves as its working directory.
        var psi = new ProcessStartInfo
        {
            FileName = scriptPath,
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = tempDir,
        };

        // A normal return only means the helper started; the copy and relaunch happen after this
        // process exits.
        if (System.Diagnostics.Process.Start(psi) is null)
            throw new InvalidOperationException("Failed to start the launcher update helper script.");
    }

    private static void WriteApplyScript(string scriptPath, int pid, string newExePath, string targetExePath, string workDir)
    {
        // The script polls for the PID at most 120 times, one second apart, then retries the copy
        // up to 15 times. Exceeding either limit jumps to fail, which writes a marker file to the
        // temp folder. On success it deletes the staged exe, starts the target from WORKDIR and
        // deletes itself via %~f0. The chcp 65001 line switches the console to UTF-8 so non-ASCII
        // paths survive.
        var script = new[]
        {
            "@echo off",
            "chcp 65001 >nul",
            "setlocal",
            $"set \"PID={pid}\"",
            $"set \"NEW={EscapeForBatch(newExePath)}\"",
            $"set \"TARGET={EscapeForBatch(targetExePath)}\"",
            $"set \"WORKDIR={EscapeForBatch(workDir)}\"",
            "set /a TRIES=0",
            ":wait",
            "set /a TRIES+=1",
            "if %TRIES% GTR 120 goto fail",
            "tasklist /FI \"PID eq %PID%\" 2>nul | find \"%PID%\" >nul",
            "if not errorlevel 1 (",
            "  timeout /t 1 /nobreak >nul",
            "  goto wait",
            ")",
            "set /a COPYTRIES=0",
            ":copy",
            "set /a COPYTRIES+=1",
            "copy /Y \"%NEW%\" \"%TARGET%\" >nul",
            "if errorlevel 1 (",
            "  if %COPYTRIES% GEQ 15 goto fail",
            "  timeout /t 1 /nobreak >nul",
            "  goto copy",
            ")",
            "del \"%NEW%\" >nul 2>&1",
            "cd /d \"%WORKDIR%\"",
            "start \"\" \"%TARGET%\"",
            "del \"%~f0\" >nul 2>&1",
            "exit /b 0",
            ":fail",
            "echo FenleDor update failed. > \"%TEMP%\\nb-launcher-update-failed.txt\"",
            "exit /b 1",
        };

        File.WriteAllLines(scriptPath, script);
    }

    /// <summary>
    /// Doubles percent signs so the batch parser does not read them as variable references in the
    /// set lines. A folder named 50% is written as 50%% and read back as 50%.
    /// </summary>
    private static string EscapeForBatch(string value) => value.Replace("%", "%%");

    private static bool IsDirectoryWritable(string directory)
    {
        try
        {
            // Writes and then deletes a uniquely named probe file. Any exception, including access
            // denied, counts as not writable.
            var probe = Path.Combine(directory, $".nb-write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void DeleteQuiet(string path)
    {
        // Errors are swallowed, so callers cannot tell whether the file is really gone.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best-effort */ }
    }
}
