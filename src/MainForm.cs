using System.ComponentModel;
using System.Runtime.InteropServices;
using FenleDor.Models;
using FenleDor.Services;
using FenleDor.Skin;
using Drawing2D = System.Drawing.Drawing2D;

namespace FenleDor;

public sealed class MainForm : Form, ISkinSurface
{
    private enum PrimaryMode
    {
        Install,
        Checking,
        UpdateAvailable,
        UpToDate,
        CheckFailed
    }

    private const int SkinDesignWidth = 1592;
    private const int SkinDesignHeight = 1182;
    /// <summary>Logical (96-DPI) client width before the monitor cap is applied.</summary>
    private const int SkinLogicalWidth = 1024;
    private const int HeaderBottom = 172;            // bottom of the header banner (design px)
    private const int StatusTop = 1086;              // top of the status strip (design px)
    private static readonly Color UpdateAvailableColor = SkinTheme.Bad;
    private static readonly Color CurrentVersionColor = SkinTheme.Good;
    // Banner window on skin_background.png (design px).
    private static readonly RectangleF BannerRect = new(42f, 202, 606f, 262f);
    private readonly SkinLabel _statusLabel;
    private readonly LinkLabel _pathLabel;
    private readonly TextBox _installPathBox;
    private readonly SkinButton _openDirButton;
    private readonly SkinButton _relocateButton;
    private readonly SkinProgressBar _fileProgress;
    private readonly SkinProgressBar _byteProgress;
    private readonly SkinButton _primaryButton;
    private readonly SkinButton _verifyButton;
    private readonly SkinButton _playButton;
    private readonly SkinCheckBox _razorCheck;
    private readonly NotesView _logBox;
    private readonly LinkLabel _rulesLabel;
    private const string PathHintRecommended = "Install location (default location strongly recommended)";
    private const string PathHintWarningPrefix = "Permission issues may arise at this location, ";
    private const string PathHintWarningLink = "click here to set default recommended location";
    private const string PathHintUpToDate = "You are up to date";
    private const string PathHintUpdateNeeded = "Update needed!";
    private const string PathHintDownloading = "Downloading update";
    private const string RulesUrl = "https://shard-rules.example/wiki/index.php/Rules";
    private readonly SkinButton _closeButton;
    private readonly SkinButton _minimizeButton;
    private readonly ToolTip _toolTip;
    private readonly CancellationTokenSource _bannerCts = new();
    // Startup banner and background refresh write the same slot and both render the skin.
    private Task _bannerChain = Task.CompletedTask;

    private readonly HttpClient _http;
    private readonly BannerService _banner;
    private Bitmap? _customBanner;
    private string? _shownBannerKey;
    private readonly PatchService _patcher;
    private readonly SelfUpdateService _selfUpdate;
    private CancellationTokenSource? _cts;

    private bool _busy;
    private bool _downloading;
    private PrimaryMode _primaryMode;
    /// <summary>The content status line shown once the install matches the server.</summary>
    private string? _contentStatusHeadline;

    // --- skin state ---
    private float _scale = 0.6432161f;
    private Bitmap? _skinBackground;
    private Rectangle _pathFrame;
    private readonly List<Font> _skinFonts = [];
    private bool _skinReady;
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int HTCAPTION = 2;
    private const int WS_MINIMIZEBOX = 0x00020000;
    private const int WS_SYSMENU = 0x00080000;
    private const int CS_DROPSHADOW = 0x00020000;
    private Point? _dragOffset;
    // Labels placed above each progress bar.
    private static readonly (string Text, float X, float Baseline)[] ProgressCaptions =
    [
        ("INSTALL PROGRESS", 47, 509),
        ("FILE COPY", 47, 608),
    ];
    private const float CaptionCapHeight = 17f; // design px, reference (serif) cap height
    private const string CaptionReferenceText = "PRIMARY PROGRESS";
    private const float CaptionReferenceWidth = 245f; // design px, reference span
    private readonly List<Drawing2D.GraphicsPath> _captionPaths = [];
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    public MainForm()
    {
        Text = "BrinoDor";
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = SkinTheme.Panel;
        ForeColor = SkinTheme.Text;
        DoubleBuffered = true;

        var icon = LoadWindowIcon();
        if (icon is not null)
            Icon = icon;

        // Load before any Config.InstallRoot reads below.
        Config.LoadLauncherConfig();
        if (string.IsNullOrWhiteSpace(Config.InstallRoot))
            Config.InstallRoot = Config.DefaultInstallRoot;

        _toolTip = new ToolTip { InitialDelay = 500, ReshowDelay = 200, AutoPopDelay = 15000 };

        _statusLabel = new SkinLabel { Text = "Ready.", Uppercase = true, ForeColor = SkinTheme.Text };
        _statusLabel.MouseDown += (_, e) => BeginWindowDrag(e);
        _statusLabel.MouseMove += (_, _) => DragWindow();
        _statusLabel.TextChanged += (_, _) => _toolTip.SetToolTip(_statusLabel, _statusLabel.Text);

        _pathLabel = new LinkLabel
        {
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = System.Drawing.Color.Transparent,
            UseCompatibleTextRendering = true,
            Text = PathHintRecommended,
            LinkBehavior = LinkBehavior.HoverUnderline,
            LinkColor = SkinTheme.Bad,
            ActiveLinkColor = SkinTheme.BadBright,
            VisitedLinkColor = SkinTheme.Bad,
            ForeColor = SkinTheme.Text
        };
        _pathLabel.LinkClicked += (_, _) => ResetInstallLocationToDefault();

        _installPathBox = new TextBox
        {
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = SkinTheme.Field,
            ForeColor = SkinTheme.Text,
            TabStop = false,
            Text = Config.InstallRoot
        };
        _installPathBox.TextChanged += (_, _) => _toolTip.SetToolTip(_installPathBox, _installPathBox.Text);
        _toolTip.SetToolTip(_installPathBox, _installPathBox.Text);

        _openDirButton = new SkinButton { SkinName = "btn_open_directory", Text = "Open Directory" };
        _openDirButton.Click += (_, _) => OpenInstallDirectory();

        _relocateButton = new SkinButton { SkinName = "btn_relocate", Text = "Relocate" };
        _relocateButton.Click += async (_, _) => await RelocateInstallationAsync();
        _toolTip.SetToolTip(_relocateButton, "Move the game to another folder");

        _fileProgress = new SkinProgressBar("bar_primary_track", "bar_primary_fill")
            { Minimum = 0, Maximum = 100 };
        _byteProgress = new SkinProgressBar("bar_secondary_track", "bar_secondary_fill")
            { Minimum = 0, Maximum = 100 };

        _verifyButton = new SkinButton { SkinName = "btn_verify_installation", Text = "Verify Installation" };
        _verifyButton.Click += async (_, _) => await RunVerifyAsync();
        _toolTip.SetToolTip(_verifyButton, "Check every game file and repair anything missing or changed");

        _primaryButton = new SkinButton { SkinName = "btn_blank", HighlightSkinName = "btn_blank_red", ThreeSlice = true, DrawText = true, Text = "Install" };
        _primaryButton.Click += async (_, _) => await RunUpdateAsync(false);

        _playButton = new SkinButton { SkinName = "btn_play", Text = "Play", Enabled = false };
        _playButton.Click += (_, _) => PlayOnly();

        _razorCheck = new SkinCheckBox { Text = "Enable Razor", Checked = Config.EnableRazor };
        _razorCheck.CheckedChanged += (_, _) =>
        {
            Config.EnableRazor = _razorCheck.Checked;
            Config.SaveLauncherConfig();
        };
        _toolTip.SetToolTip(_razorCheck, "Start Razor Enhanced together with ClassicUO");

        _logBox = new NotesView();

        _rulesLabel = new LinkLabel
        {
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            BackColor = System.Drawing.Color.Transparent,
            UseCompatibleTextRendering = true,
            LinkBehavior = LinkBehavior.HoverUnderline,
            LinkColor = SkinTheme.Gold,
            ActiveLinkColor = SkinTheme.GoldBright,
            VisitedLinkColor = SkinTheme.Gold,
            ForeColor = SkinTheme.TextDim
        };
        _rulesLabel.LinkClicked += (_, e) => OpenRules(e.Link?.LinkData as string);
        UpdateRulesNote();

        _closeButton = new SkinButton { SkinName = "btn_close", Text = "Close", TabStop = false };
        _closeButton.Click += (_, _) => Close();
        _toolTip.SetToolTip(_closeButton, "Close");

        _minimizeButton = new SkinButton { SkinName = "btn_minimize", Text = "Minimize", TabStop = false };
        _minimizeButton.Click += (_, _) => WindowState = FormWindowState.Minimized;
        _toolTip.SetToolTip(_minimizeButton, "Minimize");

        // Re-lay the footer whenever the primary button shows or hides.
        _primaryButton.VisibleChanged += (_, _) => LayoutFooter();

        Controls.Add(_statusLabel);
        Controls.Add(_pathLabel);
        Controls.Add(_installPathBox);
        Controls.Add(_razorCheck);
        Controls.Add(_openDirButton);
        Controls.Add(_relocateButton);
        Controls.Add(_playButton);
        Controls.Add(_verifyButton);
        Controls.Add(_primaryButton);
        Controls.Add(_fileProgress);
        Controls.Add(_byteProgress);
        Controls.Add(_logBox);
        Controls.Add(_rulesLabel);
        Controls.Add(_minimizeButton);
        Controls.Add(_closeButton);

        // The ready flag is set only after every control is created and added, because LayoutSkin
        // touches all of them.
        _skinReady = true;
        ApplySkinSize(center: true);

        // The long timeout lets large single-file downloads finish; the no-cache header asks for
        // the current manifest.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"FenleDor/{SelfUpdateService.CurrentVersion}");
        _http.DefaultRequestHeaders.CacheControl =
            new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        _patcher = new PatchService(_http);
        _selfUpdate = new SelfUpdateService(_http);
        _banner = new BannerService(_http);

        Load += async (_, _) =>
        {
            // The startup banner is started first and not awaited, so the update check does not
            // wait for it.
            _bannerChain = LoadStartupBannerAsync();
            RefreshPathUi();
            UpdateActionButtons();
            AppendLog($"Launcher: {SelfUpdateService.CurrentVersion}");
            if (Elevation.InstallRootNeedsAdmin() && !Elevation.IsAdministrator())
                AppendLog("Note: Program Files path — Install/Play will request Administrator.");
            // A relocate is finished only when this instance is elevated, as after the relaunch
            // the relocate path requested.
            if (!string.IsNullOrWhiteSpace(Config.PendingRelocateFrom) && Elevation.IsAdministrator())
                await CompletePendingRelocateAsync();
            // Local state is loaded before the check so the version comparison has a base.
            _patcher.LoadLocalState();
            SetStatus("Checking for updates…");
            await AutoCheckUpdatesAsync();
        };
    }

    private void PlayOnly()
    {
        if (_busy) return;
        if (!IsInstalled())
        {
            MessageBox.Show(this, "ClassicUO is not installed yet.\n\nClick Install first.",
                "BrinoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // Runs before launch so the client's settings point at the current install path.
            PatchService.TryNormalizeSettingsPath();

            if (Config.EnableRazor && !File.Exists(Config.RazorInstallPath))
                AppendLog("Razor Enhanced is enabled, but RazorEnhanced.exe is not installed yet. " +
                              "Update the client, or turn Razor Enhanced off.");
            else
                AppendLog(Config.EnableRazor
                    ? "Starting ClassicUO with Razor Enhanced…"
                    : "Starting ClassicUO…");

            SetStatus("Launching…");

            PatchService.LaunchClient();
            // The launcher closes once the client has been started.
            Close();
        }
        catch (Exception ex)
        {
            AppendLog("Launch failed: " + ex.Message);
            MessageBox.Show(this, ex.Message, "BrinoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static bool IsInstalled() => PatchService.CanLaunch();

    private void RefreshPathUi()
    {
        _installPathBox.Text = Config.InstallRoot;
        UpdatePathHint();
    }

    private void UpdatePathHint()
    {
        // The download hint takes priority over the installed and path hints while files are
        // written.
        if (_downloading)
        {
            _pathLabel.LinkArea = new LinkArea(0, 0);
            _pathLabel.Text = PathHintDownloading;
            _pathLabel.ForeColor = SkinTheme.Text;
            return;
        }

        if (IsInstalled())
        {
            _pathLabel.LinkArea = new LinkArea(0, 0);
            if (_primaryMode == PrimaryMode.UpdateAvailable)
            {
                _pathLabel.Text = PathHintUpdateNeeded;
                _pathLabel.ForeColor = UpdateAvailableColor;
            }
            else
            {
                // Until a check has found the install current, the plain location hint shows.
                var upToDate = _primaryMode == PrimaryMode.UpToDate;
                _pathLabel.Text = upToDate ? PathHintUpToDate : PathHintRecommended;
                _pathLabel.ForeColor = upToDate ? CurrentVersionColor : SkinTheme.Text;
            }
            return;
        }

        _pathLabel.ForeColor = SkinTheme.Text;

        if (Elevation.InstallRootNeedsAdmin())
        {
            _pathLabel.Text = PathHintWarningPrefix + PathHintWarningLink;
            // Underline only the action phrase.
            _pathLabel.LinkArea = new LinkArea(PathHintWarningPrefix.Length, PathHintWarningLink.Length);
            _pathLabel.LinkColor = SkinTheme.Bad;
            _pathLabel.ActiveLinkColor = SkinTheme.BadBright;
            _pathLabel.VisitedLinkColor = SkinTheme.Bad;
            return;
        }

        _pathLabel.Text = PathHintRecommended;
        _pathLabel.LinkArea = new LinkArea(0, 0);
    }

    private void ResetInstallLocationToDefault()
    {
        // Acts only before install and only when the current root needs admin, matching the cases
        // where the hint shows its link.
        if (IsInstalled() || !Elevation.InstallRootNeedsAdmin())
            return;

        var previous = Config.InstallRoot;
        var defaultRoot = Config.DefaultInstallRoot;
        if (string.Equals(
                Path.GetFullPath(previous).TrimEnd('\\'),
                Path.GetFullPath(defaultRoot).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase))
        {
            return; // already at the recommended default
        }

        Config.InstallRoot = defaultRoot;
        // Any pending relocate is dropped, since its destination no longer matches the root.
        Config.PendingRelocateFrom = null;
        Config.SaveLauncherConfig();
        RefreshPathUi();
        UpdateActionButtons();

        AppendLog("Install location reset to recommended default:\n  " + defaultRoot);
        AppendLog("(Previous: " + previous + ")");
        SetStatus("Install location set to the recommended default.");

        // The old files are not moved here; the user is only told they may remain.
        if (Directory.Exists(Path.Combine(previous, "ClassicUO_NB"))
            || Directory.Exists(Path.Combine(previous, "Source")))
        {
            AppendLog("Note: game files may still be at the previous path. " +
                             "Use Relocate to move them, or Install here to download fresh.");
        }
    }

    private async Task AutoCheckUpdatesAsync()
    {
        if (_busy) return;
        var installed = IsInstalled();
        _primaryMode = PrimaryMode.Checking;
        UpdateActionButtons();
        AppendLog("Checking for updates…");
        try
        {
            // Any earlier operation's token is cancelled so only the latest check reports its
            // result.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            var manifest = await _patcher.FetchManifestAsync(ct);
            RefreshBanner(manifest);
            var local = _patcher.LoadLocalState();
            // A failure to write the last-check time is logged but does not abort the check.
            try
            {
                local.LastCheckUtc = DateTimeOffset.UtcNow;
                _patcher.SaveLocalState(local);
            }
            catch (Exception saveEx)
            {
                AppendLog("Could not write version.json: " + saveEx.Message);
            }

            AppendManifestNotes(manifest.Notes);
            if (manifest.Launcher is not null && !string.IsNullOrWhiteSpace(manifest.Launcher.Version))
                AppendLog($"Server launcher: {manifest.Launcher.Version} " +
                              $"(running {SelfUpdateService.CurrentVersion})");
            var publishId = PublishUtil.GetId(manifest);
            AppendLog($"Server content: {PublishUtil.Format(publishId)} " +
                          $"(local {PublishUtil.Format(local.Version)})");

            // A launcher update takes priority over the install and content states; the Update
            // button first replaces the launcher.
            if (SelfUpdateService.IsLauncherUpdateAvailable(manifest))
            {
                _primaryMode = PrimaryMode.UpdateAvailable;
                SetStatus($"Launcher update available: {manifest.Launcher!.Version} " +
                          $"(you have {SelfUpdateService.CurrentVersion}).");
                AppendLog("Launcher update available: " +
                              SelfUpdateService.CurrentVersion + " → " + manifest.Launcher!.Version);
                return;
            }

            if (!installed)
            {
                _primaryMode = PrimaryMode.Install;
                SetStatus("Review the install location, then click Install.");
                AppendLog("No install detected. Click Install to download the client.");
                return;
            }

            if (PublishUtil.IsRemoteNewer(manifest, local.Version))
            {
                _primaryMode = PrimaryMode.UpdateAvailable;
                SetStatus($"Update available: {PublishUtil.Format(manifest)} " +
                          $"(you have {PublishUtil.Format(local.Version)}).");
                AppendLog("Content update available: " +
                              PublishUtil.Format(local.Version) + " → " + PublishUtil.Format(manifest));
            }
            else
            {
                _primaryMode = PrimaryMode.UpToDate;
                _contentStatusHeadline = PublishUtil.FormatStatus(manifest);
                SetStatus(_contentStatusHeadline);
                AppendLog("Up to date: " + _contentStatusHeadline);
            }
        }
        catch (OperationCanceledException)
        {
            // The cancelling operation reports its own result; the button offers a new check.
            _primaryMode = IsInstalled() ? PrimaryMode.CheckFailed : PrimaryMode.Install;
        }
        catch (Exception ex)
        {
            // IsInstalled is read again here because the install state may have changed during the
            // await.
            if (!IsInstalled())
            {
                _primaryMode = PrimaryMode.Install;
                SetStatus("Could not check for updates. You can still try Install.");
            }
            else
            {
                _primaryMode = PrimaryMode.CheckFailed;
                SetStatus("Could not check for updates. Play still works offline.");
            }
            AppendLog("Update check failed: " + ex.Message);
        }
        finally
        {
            UpdateActionButtons();
        }
    }

    private void UpdateActionButtons()
    {
        var installed = IsInstalled();
        // Without an install, only Checking and UpdateAvailable survive; every other mode falls
        // back to Install. A launcher update can therefore show while nothing is installed.
        if (!installed && _primaryMode is not (PrimaryMode.Checking or PrimaryMode.UpdateAvailable))
            _primaryMode = PrimaryMode.Install;
        switch (_primaryMode)
        {
            case PrimaryMode.Install:
                _primaryButton.Visible = true;
                ApplyPrimaryLook("Install", true);
                break;
            case PrimaryMode.Checking:
                _primaryButton.Visible = false;
                break;
            case PrimaryMode.UpdateAvailable:
                _primaryButton.Visible = true;
                ApplyPrimaryLook("Update Available!", true, highlight: true);
                break;
            case PrimaryMode.UpToDate:
                _primaryButton.Visible = false;
                break;
            case PrimaryMode.CheckFailed:
                _primaryButton.Visible = true;
                ApplyPrimaryLook("Check for updates", true);
                break;
        }

        // While busy, SetBusy owns the enabled state of these buttons, so they are left alone
        // here.
        if (!_busy)
        {
            _playButton.Enabled = installed;
            _verifyButton.Enabled = installed;
            _openDirButton.Enabled = true;
            _relocateButton.Enabled = true;
        }

        UpdatePathHint();
        UpdateRulesNote();
    }

    private void UpdateRulesNote()
    {
        // Keeps the previous wording during a check rather than flashing a different agreement
        // text.
        if (_primaryMode == PrimaryMode.Checking)
            return;

        var text = _primaryMode == PrimaryMode.Install
            ? "By clicking 'Install' you agree to our Rules"
            : _primaryMode == PrimaryMode.UpdateAvailable
                ? "By clicking 'Update', you are agreeing to our Rules"
                : "By clicking 'Play', you are agreeing to our Rules";

        // Rebuilding the links is skipped when the text is unchanged, because Links.Clear resets
        // the hover and visited state.
        if (_rulesLabel.Text == text)
            return;

        _rulesLabel.Text = text;
        // The link range is derived from the text, so rewording keeps "Rules" linked as long as
        // the word appears.
        var ruleStart = text.LastIndexOf("Rules", StringComparison.Ordinal);
        _rulesLabel.Links.Clear();
        _rulesLabel.Links.Add(ruleStart, "Rules".Length, RulesUrl);
    }

    private static void OpenRules(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void OpenInstallDirectory()
    {
        try
        {
            Directory.CreateDirectory(Config.InstallRoot);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Config.InstallRoot,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppendLog("Open Directory failed: " + ex.Message);
            MessageBox.Show(this, "Could not open the install folder.\n\n" + Config.InstallRoot + "\n" + ex.Message,
                "Open Directory", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ApplyPrimaryLook(string text, bool enabledWhenIdle, bool highlight = false)
    {
        _primaryButton.Text = text;
        _primaryButton.Enabled = !_busy && enabledWhenIdle;
        _primaryButton.Highlight = highlight;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Ending busy always clears the download flag so the path hint cannot stay on
        // "Downloading".
        if (!busy) _downloading = false;
        _verifyButton.Enabled = !busy && IsInstalled();
        _openDirButton.Enabled = !busy;
        _relocateButton.Enabled = !busy;
        _playButton.Enabled = !busy && IsInstalled();
        UpdateActionButtons();
        UseWaitCursor = busy;
    }

    private void AppendManifestNotes(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes)) return;
        var lines = notes.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n', StringSplitOptions.None);
        AppendLog("Notes:");
        foreach (var line in lines)
            AppendLog(string.IsNullOrWhiteSpace(line) ? "" : "  " + line.TrimEnd());
    }

    private void AppendLog(string line)
    {
        // Progress callbacks and background continuations may run off the UI thread, so the call
        // is marshalled back.
        if (InvokeRequired)
        {
            BeginInvoke(() => AppendLog(line));
            return;
        }

        _logBox.AppendText(line + Environment.NewLine);
        Logger.Info(line);
    }

    private void SetStatus(string text)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => SetStatus(text));
            return;
        }

        _statusLabel.Text = text;
    }

    private Progress<PatchProgress> CreateProgress()
    {
        return new Progress<PatchProgress>(p =>
        {
            SetStatus(p.Message);
            // The file bar is updated only when a count is known, so the last percentage holds
            // between phases. For example, 37 of 120 files gives 30.
            if (p.FileCount > 0)
                _fileProgress.Value = Math.Min(100, (int)(100.0 * p.FileIndex / p.FileCount));

            // A zero total resets the byte bar to 0 rather than dividing by zero.
            _byteProgress.Value = p.BytesTotal > 0
                ? Math.Min(100, (int)(100.0 * p.BytesReceived / p.BytesTotal))
                : 0;
        });
    }

    private string? GetBrowseInitialDirectory()
    {
        try
        {
            var parent = Directory.GetParent(Config.InstallRoot)?.FullName;
            if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                return parent;
        }
        catch
        {
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    }

    /// <summary>True when <see cref="Elevation.InstallRootNeedsAdmin"/> holds for the given root.</summary>
    private static bool PathNeedsAdmin(string root)
    {
        // Temporarily swaps the global install root, because the admin check reads only
        // Config.InstallRoot; the finally block always restores it, even when the check throws.
        var prev = Config.InstallRoot;
        try
        {
            Config.InstallRoot = root;
            return Elevation.InstallRootNeedsAdmin();
        }
        finally
        {
            Config.InstallRoot = prev;
        }
    }

    private async Task RelocateInstallationAsync()
    {
        if (_busy) return;

        var oldRoot = Path.GetFullPath(Config.InstallRoot);
        using var dlg = new FolderBrowserDialog
        {
            Description = "Choose the folder that will contain \"BrinoDor\".",
            SelectedPath = GetBrowseInitialDirectory()
        };

        if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath))
            return;

        var newRoot = Config.ResolveInstallRootFromUserSelection(dlg.SelectedPath);
        newRoot = Path.GetFullPath(newRoot);
        // Paths are compared case-insensitively and without trailing separators, so "C:\X\" and
        // "c:\x" count as the same place.
        if (string.Equals(oldRoot.TrimEnd('\\'), newRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            AppendLog("Relocate cancelled — same location.");
            return;
        }

        // Confirmation is asked only when a client or source tree is present; moving an empty
        // location needs no prompt.
        if (Directory.Exists(oldRoot) && (
                Directory.Exists(Path.Combine(oldRoot, "ClassicUO_NB")) ||
                Directory.Exists(Path.Combine(oldRoot, "Source"))))
        {
            if (MessageBox.Show(this,
                    "Move the installation to:\n\n" + newRoot +
                    "\n\nFrom:\n" + oldRoot +
                    "\n\nClient and Source under this folder will be moved. Continue?",
                    "Relocate", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
        }

        // Needing elevation for either the source or the destination elevates the whole move.
        var needsAdmin = PathNeedsAdmin(oldRoot) || PathNeedsAdmin(newRoot);
        if (needsAdmin && !Elevation.IsAdministrator())
        {
            // The move is saved as pending before the elevated relaunch; the elevated instance
            // finishes it at Load through CompletePendingRelocateAsync.
            Config.PendingRelocateFrom = oldRoot;
            Config.InstallRoot = newRoot;
            Config.SaveLauncherConfig();
            AppendLog("Relocate requires Administrator — requesting elevation…");
            if (Elevation.RelaunchElevated())
            {
                Close();
                return;
            }

            // If the relaunch was refused, the saved config is rolled back so the next start does
            // not try to finish a move.
            Config.PendingRelocateFrom = null;
            Config.InstallRoot = oldRoot;
            Config.SaveLauncherConfig();
            MessageBox.Show(this,
                "Administrator permission is required for this relocate.",
                "Relocate", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await PerformRelocateAsync(oldRoot, newRoot);
    }

    private async Task CompletePendingRelocateAsync()
    {
        var oldRoot = Config.PendingRelocateFrom!;
        var newRoot = Config.InstallRoot;
        AppendLog("Completing pending relocate: " + oldRoot + " → " + newRoot);
        await PerformRelocateAsync(oldRoot, newRoot);
    }

    private async Task PerformRelocateAsync(string oldRoot, string newRoot)
    {
        SetBusy(true);
        try
        {
            SetStatus("Relocating installation…");
            AppendLog("Relocating:\n  from " + oldRoot + "\n  to   " + newRoot);
            await Task.Run(() => MoveInstallation(oldRoot, newRoot));

            // The new root is saved only after the move succeeds, so a failed move leaves the
            // config on the old path.
            Config.InstallRoot = newRoot;
            Config.PendingRelocateFrom = null;
            Config.SaveLauncherConfig();
            RefreshPathUi();
            // Runs after InstallRoot changes, since the client settings path depends on the
            // install root.
            PatchService.TryNormalizeSettingsPath();
            UpdateActionButtons();
            AppendLog("Relocate complete.");
            SetStatus("Relocated. Ready.");
        }
        catch (Exception ex)
        {
            AppendLog("Relocate failed: " + ex.Message);
            SetStatus("Relocate failed.");
            MessageBox.Show(this, ex.Message, "Relocate", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
            UpdateActionButtons();
        }
    }

    private static void MoveInstallation(string oldRoot, string newRoot)
    {
        oldRoot = Path.GetFullPath(oldRoot);
        newRoot = Path.GetFullPath(newRoot);
        // A missing source still produces the expected layout at the destination, so the relocate
        // succeeds as a path change.
        if (!Directory.Exists(oldRoot))
        {
            Directory.CreateDirectory(newRoot);
            Directory.CreateDirectory(Path.Combine(newRoot, "ClassicUO_NB"));
            Directory.CreateDirectory(Path.Combine(newRoot, "Source"));
            return;
        }

        // The parent must exist before Directory.Move or the copy can target the folder.
        var parent = Path.GetDirectoryName(newRoot);
        if (!string.IsNullOrEmpty(parent))
            Directory.CreateDirectory(parent);

        if (Directory.Exists(newRoot))
        {
            // Only treat it as occupied when it actually holds a client/source tree.
            // An empty destination is safe to fill.
            var dstClient = Path.Combine(newRoot, "ClassicUO_NB");
            var dstSource = Path.Combine(newRoot, "Source");
            var dstClientHasFiles = Directory.Exists(dstClient) &&
                                    Directory.EnumerateFileSystemEntries(dstClient).Any();
            var dstSourceHasFiles = Directory.Exists(dstSource) &&
                                    Directory.EnumerateFileSystemEntries(dstSource).Any();
            if (dstClientHasFiles || dstSourceHasFiles)
                throw new InvalidOperationException("Destination already contains a BrinoDor install. Choose an empty location.");
            // An empty destination folder is removed so Directory.Move, which requires the target
            // to be absent, can succeed.
            try { Directory.Delete(newRoot, recursive: false); }
            catch { /* non-empty; Move below will still fail explicitly */ }
        }

        // Same volume: instant move. Cross volume: copy + delete.
        try
        {
            // Directory.Move throws IOException across volumes, which triggers the copy-and-delete
            // route below.
            Directory.Move(oldRoot, newRoot);
            return;
        }
        catch (IOException)
        {
            // fall through to copy
        }

        CopyDirectory(oldRoot, newRoot);
        try
        {
            Directory.Delete(oldRoot, recursive: true);
        }
        catch (Exception ex)
        {
            // At this point the copy is complete but both trees exist; the config is not updated
            // because the exception bypasses the save in PerformRelocateAsync.
            throw new InvalidOperationException(
                "Files were copied to the new location, but the old folder could not be removed: " + ex.Message);
        }
    }

    private static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
            File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), overwrite: true);
        foreach (var dir in Directory.GetDirectories(sourceDir))
            CopyDirectory(dir, Path.Combine(destDir, Path.GetFileName(dir)));
    }

    private bool TryPrepareInstallRoot()
    {
        // Program Files roots require elevation.
        if (Elevation.InstallRootNeedsAdmin() && !Elevation.IsAdministrator())
        {
            AppendLog("Program Files requires Administrator — requesting elevation…");
            if (Elevation.RelaunchElevated())
            {
                Close();
                return false;
            }

            MessageBox.Show(this,
                "Administrator permission is required under Program Files.\n\n" +
                "Accept UAC, or Relocate to a folder you own.",
                "BrinoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        try
        {
            Directory.CreateDirectory(Config.InstallRoot);
            Directory.CreateDirectory(Config.ClientRoot);
            Directory.CreateDirectory(Config.SourceRoot);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "Could not create install folders.\n\n" + Config.InstallRoot + "\n" + ex.Message,
                "BrinoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // Creating the folders can succeed while writing files is still denied, so write access is
        // probed separately.
        if (!PatchService.CanWriteInstallRoot(out var writeErr))
        {
            if (!Elevation.IsAdministrator() && Elevation.RelaunchElevated())
            {
                Close();
                return false;
            }

            MessageBox.Show(this,
                "Cannot write to the install folder.\n\n" + writeErr,
                "BrinoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // The chosen root is persisted only once it is known to be writable.
        Config.SaveLauncherConfig();
        return true;
    }

    /// <summary>Full hash pass — repairs missing/changed files without forcing a client relaunch.</summary>
    private async Task RunVerifyAsync()
    {
        // The preparation step may close the form for elevation, which is why it runs before any
        // state changes.
        if (_busy || !TryPrepareInstallRoot()) return;

        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetBusy(true);
        _fileProgress.Value = 0;
        _byteProgress.Value = 0;

        try
        {
            PatchService.EnsureInstallLayout();
            SetStatus("Verifying installation…");
            AppendLog("Verify Installation — full hash check…");

            UpdateManifest manifest;
            try
            {
                manifest = await _patcher.FetchManifestAsync(ct);
            }
            catch (Exception ex)
            {
                AppendLog("Cannot verify: " + ex.Message);
                SetStatus("Verify failed — server unavailable.");
                MessageBox.Show(this, ex.Message, "Verify Installation",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var result = await _patcher.VerifyInstallationAsync(manifest, CreateProgress(), ct);
            // 100 is forced because the file counter may stop short when verification finishes.
            _fileProgress.Value = 100;

            AppendLog(
                $"Verify: {result.Ok} OK, {result.Missing} missing, " +
                $"{result.Mismatch} mismatch, {result.SkippedProtected} protected.");

            // At most 40 problems are listed to keep the log readable.
            foreach (var problem in result.Problems.Take(40))
                AppendLog("  " + problem);

            if (result.IsHealthy)
            {
                _contentStatusHeadline = PublishUtil.FormatStatus(manifest);
                SetStatus(_contentStatusHeadline);
                return;
            }

            SetStatus($"Problems found: {result.ProblemCount} file(s).");
            var choice = MessageBox.Show(
                this,
                $"Missing: {result.Missing}\nMismatch: {result.Mismatch}\n\nRepair now?",
                "Verify Installation",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (choice != DialogResult.Yes)
                return;

            // forceFullHash re-hashes every file; protected and local-only files are skipped, so if
            // the resulting list is empty, only those paths differed.
            var needs = await _patcher.GetFilesNeedingUpdateAsync(manifest, CreateProgress(), ct,
                forceFullHash: true);

            if (needs.Count == 0)
            {
                // Diff only listed protected paths — content files already match.
                AppendLog("Nothing to repair (remaining diffs are local-only files).");
                _contentStatusHeadline = PublishUtil.FormatStatus(manifest);
                SetStatus(_contentStatusHeadline);
                return;
            }

            AppendLog($"Repairing {needs.Count} file(s)…");
            _downloading = true;
            UpdatePathHint();
            try
            {
                await _patcher.DownloadAndApplyAsync(manifest, needs, CreateProgress(), ct);
            }
            finally
            {
                _downloading = false;
                UpdatePathHint();
            }

            PatchService.TryNormalizeSettingsPath();
            AppendLog("Repair finished.");
            _contentStatusHeadline = PublishUtil.FormatStatus(manifest);
            SetStatus(_contentStatusHeadline);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Cancelled.");
        }
        catch (Exception ex)
        {
            AppendLog("Error: " + ex);
            SetStatus("Verify error.");
            MessageBox.Show(this, ex.Message, "Verify Installation",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
            UpdateActionButtons();
        }
    }

    /// <summary>
    /// Install / Update: updates the launcher if needed, then downloads what is missing.
    /// </summary>
    private async Task RunUpdateAsync(bool launchAfter)
    {
        if (_busy || !TryPrepareInstallRoot()) return;

        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetBusy(true);
        _fileProgress.Value = 0;
        _byteProgress.Value = 0;

        var wasInstalled = IsInstalled();

        try
        {
            PatchService.EnsureInstallLayout();
            SetStatus(wasInstalled ? "Checking for updates…" : "Installing…");
            AppendLog(wasInstalled ? "Checking for updates…" : "Install started…");
            UpdateManifest manifest;
            try
            {
                manifest = await _patcher.FetchManifestAsync(ct);
                RefreshBanner(manifest);
            }
            catch (Exception ex)
            {
                AppendLog("Update check failed: " + ex.Message);
                SetStatus("Update server unavailable.");
                if (!PatchService.CanLaunch())
                {
                    MessageBox.Show(this,
                        "Could not reach the update server and ClassicUO is not installed yet.\n\n" + Config.ManifestUrl,
                        "BrinoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }

            var local = _patcher.LoadLocalState();
            // Unlike the automatic check, a failure to save state here throws and aborts the
            // update into the general error handler.
            local.LastCheckUtc = DateTimeOffset.UtcNow;
            _patcher.SaveLocalState(local);

            AppendManifestNotes(manifest.Notes);

            // Update the launcher first, before any client files are touched.
            if (SelfUpdateService.IsLauncherUpdateAvailable(manifest))
            {
                var lu = manifest.Launcher!;
                AppendLog($"Updating launcher {SelfUpdateService.CurrentVersion} → {lu.Version}…");
                SetStatus("Updating launcher to " + lu.Version + "…");
                _downloading = true;
                UpdatePathHint();
                try
                {
                    await _selfUpdate.ApplyAndRestartAsync(lu, CreateProgress(), ct);
                }
                finally
                {
                    _downloading = false;
                    UpdatePathHint();
                }
                AppendLog("Restarting with the new launcher…");
                SetStatus("Restarting launcher…");
                // Exit is deferred through the message queue so the finally block, SetBusy(false),
                // runs first.
                BeginInvoke(new Action(() => Application.Exit()));
                return;
            }

            // A launcher below the minimum is blocked without touching any files; the mode becomes
            // CheckFailed so the button offers a recheck.
            if (SelfUpdateService.IsBelowMinLauncher(manifest))
            {
                var minL = manifest.MinLauncher ?? "?";
                var msg =
                    $"This launcher ({SelfUpdateService.CurrentVersion}) is too old.\n\n" +
                    $"Required: {minL} or newer.\n\n" +
                    "Download the latest FenleDor.exe from:\n" +
                    Config.UpdateBaseUrl.TrimEnd('/') + "/FenleDor.exe";
                AppendLog($"Blocked: minLauncher={minL}, running={SelfUpdateService.CurrentVersion}");
                SetStatus("Launcher too old (need " + minL + "+).");
                MessageBox.Show(this, msg, "FenleDor",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _primaryMode = PrimaryMode.CheckFailed;
                return;
            }

            var publishId = PublishUtil.GetId(manifest);
            SetStatus($"Server {PublishUtil.Format(publishId)} (local {PublishUtil.Format(local.Version)})");

            var needs = await _patcher.GetFilesNeedingUpdateAsync(manifest, CreateProgress(), ct,
                forceFullHash: false);

            if (needs.Count == 0)
            {
                AppendLog(wasInstalled ? "Already up to date." : "All files already present.");
                _contentStatusHeadline = PublishUtil.FormatStatus(manifest);
                SetStatus(_contentStatusHeadline);
                _fileProgress.Value = 100;
                // The local version is recorded only in this branch; after a download the saved
                // version is whatever the apply step writes.
                local.Version = publishId;
                local.LastSuccessUtc = DateTimeOffset.UtcNow;
                _patcher.SaveLocalState(local);
            }
            else
            {
                AppendLog($"{(wasInstalled ? "Updating" : "Installing")} {needs.Count} file(s)…");
                SetStatus($"Downloading {needs.Count} file(s)…");
                _downloading = true;
                UpdatePathHint();
                try
                {
                    await _patcher.DownloadAndApplyAsync(manifest, needs, CreateProgress(), ct);
                }
                finally
                {
                    _downloading = false;
                    UpdatePathHint();
                }
                AppendLog("Done → " + PublishUtil.Format(manifest));
                _contentStatusHeadline = PublishUtil.FormatStatus(manifest);
                SetStatus(_contentStatusHeadline);
                _fileProgress.Value = 100;
                _byteProgress.Value = 100;
            }

            PatchService.TryNormalizeSettingsPath();
            // The mode is recomputed from the disk, so a download that still leaves the client
            // unlaunchable shows Install again.
            _primaryMode = IsInstalled() ? PrimaryMode.UpToDate : PrimaryMode.Install;
            UpdatePathHint();

            // Shortcuts are created only on the transition from not installed to installed, not on
            // every update.
            if (!wasInstalled && IsInstalled())
            {
                AppendLog("Install finished. Play is now available.");
                foreach (var noteLine in LauncherInstall.CreateUserShortcuts())
                    AppendLog(noteLine);
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus("Cancelled.");
        }
        catch (UnauthorizedAccessException ex)
        {
            AppendLog("Access denied: " + ex.Message);
            // Access denied mid-update gets one attempt at an elevated relaunch before the error
            // is shown.
            if (!Elevation.IsAdministrator() && Elevation.RelaunchElevated())
            {
                Close();
                return;
            }

            MessageBox.Show(this, "Access denied:\n" + ex.Message,
                "BrinoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetStatus("Access denied.");
            if (IsInstalled()) _primaryMode = PrimaryMode.CheckFailed;
        }
        catch (Exception ex)
        {
            AppendLog("Error: " + ex);
            SetStatus("Error — see log.");
            MessageBox.Show(this, ex.Message, "FenleDor",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            if (IsInstalled()) _primaryMode = PrimaryMode.CheckFailed;
        }
        finally
        {
            SetBusy(false);
            UpdateActionButtons();
        }
    }

    private static Icon? LoadWindowIcon()
    {
        try
        {
            var asm = typeof(MainForm).Assembly;
            var resourceName = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("layer-bronze-coin.ico", StringComparison.OrdinalIgnoreCase));
            if (resourceName is not null)
            {
                using var stream = asm.GetManifestResourceStream(resourceName);
                if (stream is not null)
                {
                    using var icon = new Icon(stream);
                    // The icon is cloned so the result does not depend on the stream, which is
                    // disposed on return.
                    return (Icon)icon.Clone();
                }
            }
        }
        catch
        {
            // fall through to exe icon
        }

        try
        {
            var exe = Environment.ProcessPath;
            // Falls back to the executable's own icon when the embedded resource is missing or
            // unreadable.
            if (!string.IsNullOrEmpty(exe))
                return Icon.ExtractAssociatedIcon(exe);
        }
        catch
        {
            // no icon
        }

        return null;
    }

    /// <summary>The rendered full-window background artwork.</summary>
    public Bitmap? SkinBackground => _skinBackground;

    /// <summary>Size the window to the artwork's 1592×1182 proportion on the current monitor.</summary>
    private void ApplySkinSize(bool center)
    {
        // Before the handle exists, the monitor under the cursor stands in for the window's
        // monitor.
        var monitor = IsHandleCreated
            ? Screen.FromHandle(Handle)
            : Screen.FromPoint(Cursor.Position);
        var area = monitor.WorkingArea;

        // Cap the frame at ~94 % of the work area while keeping the artwork's aspect.
        float dpi;
        using (var screen = Graphics.FromHwnd(IntPtr.Zero))
            dpi = screen.DpiX / 96f;
        // Worked example at 144 DPI: 1024 × 1.5 = 1536 logical px, then capped by the monitor and
        // floored at 400.
        var logicalWidth = SkinLogicalWidth * dpi;
        // Either the width cap or the height cap, converted to a width through the 1592:1182
        // aspect, can bind. On a 1366×728 work area the cap is min(1284, 728 × 0.94 × 1.347 ≈ 922)
        // = 922.
        var maxAspectWidth = Math.Min(area.Width * 0.94f,
            area.Height * 0.94f * SkinDesignWidth / SkinDesignHeight);
        logicalWidth = Math.Max(400f, Math.Min(logicalWidth, maxAspectWidth));
        var clientSize = new Size(
            (int)Math.Round(logicalWidth),
            (int)Math.Round(logicalWidth * SkinDesignHeight / SkinDesignWidth));
        var oldSize = Size;

        // Both limits are cleared first; otherwise the old fixed size would clamp the new
        // ClientSize.
        MinimumSize = Size.Empty;
        MaximumSize = Size.Empty;
        ClientSize = clientSize;
        // Pins the outer size to the new frame, so the window cannot be resized by the user.
        MinimumSize = Size;
        MaximumSize = Size;

        // Recenters on the first sizing, or when a DPI change resized the window; otherwise the
        // user's position is kept.
        if (center || Size != oldSize)
        {
            Location = new Point(
                area.Left + (area.Width - Width) / 2,
                area.Top + (area.Height - Height) / 2);
        }

        LayoutSkin();
    }

    /// <summary>Scale a design-space rectangle (1182-px-tall frame) into skin pixels.</summary>
    private Rectangle R(int x, int y, int w, int h) => Rectangle.FromLTRB(
        (int)Math.Round(x * _scale),
        (int)Math.Round(y * _scale),
        (int)Math.Round((x + w) * _scale),
        (int)Math.Round((y + h) * _scale));

    /// <summary>Vectorize the progress-bar captions so they can be filled with a gold vertical gradient.</summary>
    private void BuildProgressCaptions()
    {
        // The previous scale's paths are disposed before rebuilding, because this runs on every
        // rescale.
        foreach (var path in _captionPaths) path.Dispose();
        _captionPaths.Clear();

        try
        {
            // Serif cap height: render a reference "H" once, then size the em so caps
            // measure CaptionCapHeight design px.
            using var family = new FontFamily(SkinTheme.SerifFamily);
            float em, tracking;
            using (var cap = new Drawing2D.GraphicsPath())
            {
                cap.AddString("H", family, (int)FontStyle.Bold, 100f, PointF.Empty,
                    StringFormat.GenericTypographic);
                // Clamped to 1 so an empty glyph bounds cannot cause a division by zero.
                var capHeight = Math.Max(1f, cap.GetBounds().Height);
                // The em size is solved so a 100-px "H" scales to CaptionCapHeight × _scale. For
                // example, a 70-px cap at _scale 0.643 gives 17 × 0.643 / 70 × 100 ≈ 15.6 px.
                em = CaptionCapHeight * _scale / capHeight * 100f;
            }

            using var font = new Font(family, em, FontStyle.Bold, GraphicsUnit.Pixel);
            // A screen DC is used only to measure glyph advances; the form's own graphics are not
            // needed.
            using var measure = Graphics.FromHwnd(IntPtr.Zero);
            using var sf = (StringFormat)StringFormat.GenericTypographic.Clone();
            sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

            // One extra-tracking for the whole sheet, solved from the reference string so both captions span the same.
            Drawing2D.GraphicsPath Layout(string text, float tracking)
            {
                var p = new Drawing2D.GraphicsPath();
                var x = 0f;
                foreach (var ch in text)
                {
                    var glyph = ch.ToString();
                    p.AddString(glyph, family, (int)FontStyle.Bold, em, new PointF(x, 0f), sf);
                    // Each glyph is laid out separately so the tracking can be added between
                    // characters; whole-string layout would ignore it.
                    x += measure.MeasureString(glyph, font, PointF.Empty, sf).Width + tracking;
                }

                return p;
            }

            using (var refPath = Layout(CaptionReferenceText, 0f))
            {
                // The reference string has Length − 1 gaps, and the tracking spreads the missing
                // width evenly across them.
                var n = CaptionReferenceText.Length - 1;
                // Reference span in design px minus the natural width, per gap. If the natural
                // width is 140 px and the target is 245 × 0.643 ≈ 157.6 px, 15 gaps give about
                // 1.17 px each.
                tracking = (CaptionReferenceWidth * _scale - refPath.GetBounds().Width) / n;
                tracking = Math.Clamp(tracking, 0f, em * 0.35f); // never < 0, never wider than 0.35 em
            }

            foreach (var (text, x, baseline) in ProgressCaptions)
            {
                var path = Layout(text, tracking);
                var b = path.GetBounds();
                using var shift = new Drawing2D.Matrix();
                // Moves the path so its left edge sits at X and its bottom at the baseline, both
                // scaled into skin pixels.
                shift.Translate(x * _scale - b.Left, baseline * _scale - b.Bottom);
                path.Transform(shift);
                _captionPaths.Add(path);
            }
        }
        catch
        {
            // System serif unavailable — no captions are drawn.
        }
    }

    private void DrawProgressCaptions(Graphics g)
    {
        if (_captionPaths.Count == 0)
            return;

        var state = g.Save();
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        g.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
        // The shadow offset is at least 1 px so it stays visible at small scales; it falls half as
        // far horizontally as vertically.
        var offset = Math.Max(1f, 1.6f * _scale);
        foreach (var captionPath in _captionPaths)
        {
            var b = captionPath.GetBounds();
            // Empty paths are skipped because a zero-size rectangle would make the gradient brush
            // constructor throw.
            if (b.Width <= 0 || b.Height <= 0)
                continue;

            using (var shadow = (Drawing2D.GraphicsPath)captionPath.Clone())
            using (var move = new Drawing2D.Matrix())
            using (var fill = new SolidBrush(System.Drawing.Color.FromArgb(150, 0, 0, 0)))
            {
                move.Translate(offset * .5f, offset);
                shadow.Transform(move);
                g.FillPath(fill, shadow);
            }

            using var gradient = new Drawing2D.LinearGradientBrush(
                new RectangleF(b.X, b.Y - 1, b.Width, b.Height + 2),
                System.Drawing.Color.FromArgb(234, 210, 164),
                System.Drawing.Color.FromArgb(172, 142, 96),
                Drawing2D.LinearGradientMode.Vertical);
            g.FillPath(gradient, captionPath);
        }

        g.Restore(state);
    }

    private Font SkinFont(Font f)
    {
        _skinFonts.Add(f);
        return f;
    }

    /// <summary>
    /// Re-render the artwork and lay every control out in absolute design
    /// coordinates. The _skinReady guard skips calls made before the controls exist.
    /// </summary>
    private void LayoutSkin()
    {
        // Skips layout until the constructor has added every control, and while minimized or tiny,
        // where a near-zero scale would render a degenerate background and fonts.
        if (!_skinReady || ClientSize.Width < 100 || WindowState == FormWindowState.Minimized)
            return;

        // _scale maps design pixels to client pixels. At a 1024-px-wide client, 1024 / 1592 gives
        // 0.6432, the field's starting value.
        var newScale = ClientSize.Width / (float)SkinDesignWidth;
        // Re-render only when the scale or client size actually changed; a plain re-layout keeps
        // the existing bitmap, fonts and caption paths.
        var rescale = _skinBackground is null
                      || _skinBackground.Size != ClientSize
                      || Math.Abs(newScale - _scale) > 0.0001f;
        _scale = newScale;

        SuspendLayout();

        if (rescale)
        {
            // Scaled asset copies belong to the previous scale, so they are dropped before the new
            // background is rendered.
            SkinAssets.ClearScaled();
            var oldBackground = _skinBackground;
            _skinBackground = SkinAssets.Render("skin_background", ClientSize);
            // The banner is baked into the background bitmap here; OnPaintBackground only blits
            // this bitmap, so a re-render without this call would lose the banner.
            ComposeBanner(_skinBackground);
            // Disposed after the swap so a paint never sees a disposed bitmap in the field.
            oldBackground?.Dispose();

            // Old fonts are disposed only after every control has been handed its replacement, so
            // no control ever holds a disposed font.
            var oldFonts = _skinFonts.ToArray();
            _skinFonts.Clear();
            _statusLabel.Font = SkinFont(SkinTheme.Serif(24f * _scale)); // pre-scaled: keep control AutoScaleMode=None
            _rulesLabel.Font = SkinFont(SkinTheme.Serif(20f * _scale));
            _pathLabel.Font = SkinFont(SkinTheme.Serif(19f * _scale));
            _installPathBox.Font = SkinFont(SkinTheme.Mono(18f * _scale));
            _primaryButton.Font = SkinFont(SkinTheme.Serif(23f * _scale, FontStyle.Bold));
            var barFont = SkinFont(SkinTheme.Serif(22f * _scale)); // pre-scaled: keep bar controls AutoScaleMode=None
            _fileProgress.Font = barFont;
            _byteProgress.Font = barFont;
            _logBox.SetScale(_scale);
            BuildProgressCaptions();
            foreach (var f in oldFonts)
                f.Dispose();
        }

        _closeButton.Bounds = R(1493, 24, 67, 64);
        _minimizeButton.Bounds = R(1416, 24, 67, 64);
        _fileProgress.Bounds = R(41, 522, 615, 42);
        _byteProgress.Bounds = R(41, 621, 615, 43);
        _razorCheck.Bounds = R(45, 683, 236, 43);
        _openDirButton.Bounds = R(41, 741, 581, 68);
        _relocateButton.Bounds = R(41, 822, 581, 68);
        _playButton.Bounds = R(40, 905, 582, 76);
        _verifyButton.Bounds = R(40, 993, 582, 69);
        _logBox.Bounds = R(722, 307, 798, 622);
        _pathLabel.Bounds = R(748, 946, 748, 32);
        _statusLabel.Bounds = R(124, 1108, 880, 50);
        _rulesLabel.Bounds = R(1006, 1110, 494, 46);
        LayoutFooter();

        ResumeLayout(false);
        Invalidate(true);
    }

    /// <summary>The footer setup surface: a recessed path window, which widens
    /// to the full row when the primary button is hidden.</summary>
    private void LayoutFooter()
    {
        if (!_skinReady) return;

        // Design-px right edge of the path frame: it stops before the primary button, or runs the
        // full row when the button is hidden.
        var rightEnd = _primaryButton.Visible ? 1168 : 1496;
        _pathFrame = R(746, 986, rightEnd - 746, 52);
        // The inset is at least 4 px so the text does not touch the frame at small scales.
        var inset = Math.Max(4, (int)Math.Round(12f * _scale));
        var boxHeight = _installPathBox.PreferredHeight;
        _installPathBox.SetBounds(
            _pathFrame.Left + inset,
            _pathFrame.Top + (_pathFrame.Height - boxHeight) / 2,
            Math.Max(20, _pathFrame.Width - 2 * inset),
            boxHeight);

        _primaryButton.Bounds = R(1180, 980, 318, 64);

        // Only the footer region is repainted, because the frame is drawn by OnPaint rather than
        // by a control.
        Invalidate(R(736, 932, 784, 124));
    }

    protected override void OnClientSizeChanged(EventArgs e)
    {
        base.OnClientSizeChanged(e);
        LayoutSkin();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (_skinBackground is null)
        {
            base.OnPaintBackground(e);
            return;
        }

        // Copies only the clip region of the cached bitmap, source and destination alike, since
        // the bitmap matches the client size.
        e.Graphics.DrawImage(_skinBackground, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_skinBackground is null)
            return;

        var g = e.Graphics;
        DrawProgressCaptions(g);

        // The height rounds to 0 below a scale of 0.25; it is forced to 1 px so the rule still
        // draws.
        var rule = R(748, 938, 748, 2);
        if (rule.Height < 1)
            rule.Height = 1;

        using (var ruleBrush = new Drawing2D.LinearGradientBrush(
                   new Rectangle(rule.Left - 1, rule.Top, rule.Width + 2, rule.Height),
                   System.Drawing.Color.Transparent, System.Drawing.Color.Transparent, 0f))
        {
            ruleBrush.InterpolationColors = new Drawing2D.ColorBlend
            {
                Colors =
                [
                    System.Drawing.Color.FromArgb(0, SkinTheme.Gold),
                    System.Drawing.Color.FromArgb(170, SkinTheme.Gold),
                    System.Drawing.Color.FromArgb(170, SkinTheme.Gold),
                    System.Drawing.Color.FromArgb(0, SkinTheme.Gold)
                ],
                Positions = [0f, .18f, .82f, 1f]
            };
            g.FillRectangle(ruleBrush, rule);
        }

        using var pathBack = new SolidBrush(SkinTheme.Field);
        g.FillRectangle(pathBack, _pathFrame);
        using var pathLine = new Pen(SkinTheme.GoldDim);
        g.DrawRectangle(pathLine, _pathFrame.X, _pathFrame.Y,
            _pathFrame.Width - 1, _pathFrame.Height - 1);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // A borderless window has no system menu or minimize box by default. Adding them keeps
            // minimize from the taskbar working.
            cp.Style |= WS_MINIMIZEBOX | WS_SYSMENU;
            cp.ClassStyle |= CS_DROPSHADOW;
            return cp;
        }
    }

    // Dragging starts only on the header and status strips; controls handle their own input.
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Same limits as HeaderBottom and StatusTop, scaled into client pixels; only the header
        // and status strips start a drag.
        var headerBottom = HeaderBottom * _scale;
        var statusTop = StatusTop * _scale;
        if (e.Y < headerBottom || e.Y > statusTop)
            BeginWindowDrag(e);
    }

    /// <summary>Move the undecorated launcher by its visible artwork.</summary>
    private void BeginWindowDrag(MouseEventArgs e)
    {
        // Only a left-button drag in the Normal state moves the window; a minimized or maximized
        // window is not dragged.
        if (e.Button != MouseButtons.Left || WindowState != FormWindowState.Normal)
            return;

        try
        {
            ReleaseCapture();
            // Releasing the capture and then sending a caption hit makes Windows run its native move
            // loop, as if the title bar were dragged.
            SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No user32 (Mono): the window follows the pointer until the button is released.
            _dragOffset = new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top);
        }
    }

    /// <summary>One step of the pointer-following drag that BeginWindowDrag starts without user32.</summary>
    private void DragWindow()
    {
        if (_dragOffset is { } offset && MouseButtons == MouseButtons.Left)
            Location = new Point(Cursor.Position.X - offset.X, Cursor.Position.Y - offset.Y);
        else
            _dragOffset = null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        DragWindow();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Handles exist now — ApplySkinSize can resolve the real monitor.
        ApplySkinSize(center: false);
    }

#if NET
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        ApplySkinSize(center: false);
    }
#endif

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _skinBackground?.Dispose();
            _bannerCts.Dispose();
            _customBanner?.Dispose();
            foreach (var captionPath in _captionPaths) captionPath.Dispose();
            _captionPaths.Clear();
            _skinBackground = null;
            _toolTip.Dispose();
        }

        base.Dispose(disposing);
        if (disposing)
        {
            foreach (var f in _skinFonts)
                f.Dispose();
            _skinFonts.Clear();
        }
    }

    /// <summary>Show the startup banner picked from the local cache.</summary>
    private async Task LoadStartupBannerAsync()
    {
        try
        {
            // Picking the startup banner reads the cache, so it runs off the UI thread.
            var startup = await Task.Run(_banner.PickStartup);
            if (startup is null)
                return;
            // The form may have closed during the background pick; the image is disposed here
            // since no one else owns it.
            if (IsDisposed)
            {
                startup.Image.Dispose();
                return;
            }

            ShowBanner(startup);
        }
        catch (Exception ex)
        {
            // A banner cache/probe problem should never delay the rest of the launcher.
            Logger.Warn("Banner cache: " + ex.Message);
        }
    }

    /// <summary>Start one serialized banner pass from the manifest response.</summary>
    private void RefreshBanner(UpdateManifest? manifest)
    {
        // Each pass awaits the previous one, so the startup banner and every refresh write
        // _customBanner and re-render the skin one at a time.
        var previous = _bannerChain;
        _bannerChain = SyncBannerAsync(previous, manifest);
    }

    /// <summary>
    /// One serialized pass over the remote banner list: shows a forced banner, replaces a
    /// banner that left the rotation, and downloads missing entries into the cache.
    /// </summary>
    private async Task SyncBannerAsync(Task previous, UpdateManifest? manifest)
    {
        // A failed earlier pass must not stop this one; each pass logs its own errors.
        try { await previous; }
        catch { /* the prior pass already handled its own failures */ }

        try
        {
            if (IsDisposed)
                return;
            var ct = _bannerCts.Token;
            var plan = await Task.Run(() => _banner.Sync(manifest), ct);
            if (IsDisposed)
                return;

            if (plan.Forced is { } forced)
            {
                // Load only for a new server key; otherwise the current banner stays.
                if (_shownBannerKey != forced.Key)
                {
                    var image = await _banner.LoadOrDownloadAsync(forced, ct);
                    if (IsDisposed)
                    {
                        image?.Dispose();
                        return;
                    }

                    ShowBanner(image is null ? null : new BannerPick(forced.Key, image, true));
                }
            }
            else if (_shownBannerKey is not null
                     && plan.Active.All(e => e.Key != _shownBannerKey))
            {
                // The shown banner left the rotation (deleted on the server): move to a fresh pick.
                var pick = await Task.Run(_banner.PickNext, ct);
                if (IsDisposed)
                {
                    pick?.Image.Dispose();
                    return;
                }

                ShowBanner(pick);
            }

            foreach (var entry in plan.Active)
            {
                if (ct.IsCancellationRequested || IsDisposed)
                    return;
                var cached = _banner.IsCached(entry);
                if (!cached)
                    cached = !await _banner.DownloadToCacheAsync(entry, ct);
                // A fallback pick happens only when nothing is shown and no banner is forced, so a
                // visible banner is never replaced mid-rotation.
                if (!cached && plan.Forced is null && _shownBannerKey is null && !IsDisposed)
                {
                    var pick = await Task.Run(_banner.PickNext, ct);
                    if (IsDisposed)
                    {
                        pick?.Image.Dispose();
                        return;
                    }

                    if (pick is not null)
                        ShowBanner(pick);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // form closing
        }
        catch (Exception ex)
        {
            Logger.Warn("Banner: " + ex.Message);
        }
    }

    private void ShowBanner(BannerPick? pick)
    {
        _shownBannerKey = pick?.Key;
        SetBanner(pick?.Image);
    }

    /// <summary>Set or clear the banner and repaint.</summary>
    private void SetBanner(Bitmap? banner)
    {
        // Clearing an already-empty banner is skipped so the background is not re-rendered for
        // nothing.
        if (banner is null && _customBanner is null)
            return;

        var old = _customBanner;
        _customBanner = banner;
        // The previous banner is disposed only after the field points at the new one.
        old?.Dispose();

        // OnPaintBackground only blits the cached bitmap — the banner must be baked into
        // it, as LayoutSkin does after every render.
        if (_skinBackground is null)
            return;
        var oldBackground = _skinBackground;
        _skinBackground = SkinAssets.Render("skin_background", ClientSize);
        ComposeBanner(_skinBackground);
        oldBackground?.Dispose();
        Invalidate(true);
    }

    /// <summary>
    /// Paint the banner into the background bitmap, center-cropped to cover the
    /// banner window, then draw the frame ticks over it.
    /// </summary>
    private void ComposeBanner(Bitmap? background)
    {
        if (background is null || _customBanner is null)
            return;

        var left = (int)Math.Round(BannerRect.Left * _scale);
        var top = (int)Math.Round(BannerRect.Top * _scale);
        var holder = Rectangle.FromLTRB(
            left,
            top,
            (int)Math.Round(BannerRect.Right * _scale),
            (int)Math.Round(BannerRect.Bottom * _scale));
        // At very small scales the window can round to nothing, and then nothing is drawn.
        if (holder.Width <= 0 || holder.Height <= 0) return;

        var banner = _customBanner;
        // Center-cover crop: the source rect depends on the aspect.
        var dstAspect = holder.Width / (float)holder.Height;
        // Cover crop: a wider source is trimmed left and right, and a taller one top and bottom. A
        // 1200×400 banner into a 606:262 (≈2.31) window uses 925×400 starting at x = 137.5.
        var srcRect = (float)banner.Width / banner.Height > dstAspect
            ? new RectangleF((banner.Width - banner.Height * dstAspect) / 2f, 0, banner.Height * dstAspect, banner.Height)
            : new RectangleF(0, (banner.Height - banner.Width / dstAspect) / 2f, banner.Width, banner.Width / dstAspect);

        using var g = Graphics.FromImage(background);
        g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
        g.CompositingQuality = Drawing2D.CompositingQuality.HighQuality;
        using (var wrap = new System.Drawing.Imaging.ImageAttributes())
        {
            wrap.SetWrapMode(Drawing2D.WrapMode.TileFlipXY); // edges may not bleed a hard line over the frame

            g.DrawImage(banner, holder,
                srcRect.X, srcRect.Y, srcRect.Width, srcRect.Height,
                GraphicsUnit.Pixel, wrap);
        }

        var frame = SkinAssets.Get("banner_frame_ticks");
        if (frame is not null)
        {
            g.DrawImage(frame, holder);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _cts?.Cancel();
        // Banner passes check IsDisposed and this token, so cancelling here stops downloads before
        // the form is disposed.
        _bannerCts.Cancel();
        base.OnFormClosing(e);
    }
}
