/*
 * Pins down the comparison and formatting rules the launcher uses: publish ids taken from a
 * manifest and compared, launcher version ordering and display, line wrapping in the notes view
 * with a held-back unfinished line, and the refusal to create shortcuts while the launcher runs
 * from elsewhere.
 */
using System.Collections;
using FenleDor.Models;
using FenleDor.Services;
using FenleDor.Skin;

namespace FenleDor.Tests;

public class RulesTests : InstallTest
{
    [Fact]
    public void PublishIds()
    {
        // Publish wins over Version when both are set.
        Assert.Equal("12", PublishUtil.GetId(new UpdateManifest { Publish = 12, Version = "9" }));
        // A leading v is stripped from a Version string.
        Assert.Equal("2026.5.20", PublishUtil.GetId(new UpdateManifest { Version = "v2026.5.20" }));
        // Null, blank, zero, an all-zero dotted version and Unknown all mean no publish, shown as
        // 0.
        foreach (var none in new[] { null, " ", "0", "0.0.0", "Unknown" })
            Assert.Equal("0", PublishUtil.NormalizeId(none));
        // A Publish prefix is dropped, leaving the number.
        Assert.Equal("11", PublishUtil.NormalizeId("Publish 11"));
        // The description is trimmed and appended after the publish id.
        Assert.Equal("Publish 11 Adding Housing B",
            PublishUtil.FormatStatus(new UpdateManifest { Publish = 11, Description = " Adding Housing B " }));

        // Ids compare by number after their prefixes go, so 12 beats v11 and 9 loses to Publish
        // 11.
        Assert.True(PublishUtil.IsRemoteNewer("12", "v11"));
        Assert.False(PublishUtil.IsRemoteNewer("9", "Publish 11"));
        // A plain integer id counts as newer than a dotted version, and dotted versions compare
        // part by part.
        Assert.True(PublishUtil.IsRemoteNewer("12", "2026.5.20"));
        Assert.True(PublishUtil.IsRemoteNewer("2026.5.21", "2026.5.20"));
        Assert.False(PublishUtil.IsRemoteNewer("2026.5.20", "2026.5.20"));
        Assert.True(PublishUtil.IsRemoteNewer("1", "0"));
        // A remote id of 0 is never newer, not even than a dotted version.
        Assert.False(PublishUtil.IsRemoteNewer("0", "0"));
        Assert.False(PublishUtil.IsRemoteNewer("0", "2026.5.20"));
    }

    [Fact]
    public void LauncherVersions()
    {
        // Parts compare as numbers, so 10 beats 9.
        Assert.True(VersionUtil.IsRemoteNewer("1.0.10", "1.0.9"));
        // A release is not treated as newer than its own pre-release.
        Assert.False(VersionUtil.IsRemoteNewer("1.0.0", "1.0.0-beta"));
        // An unparsable local version loses to any parsable remote one.
        Assert.True(VersionUtil.IsRemoteNewer("1.0.0", "unknown"));
        // Two unparsable versions still order, with b after a.
        Assert.True(VersionUtil.IsRemoteNewer("build-b", "build-a"));
        // Format keeps a two-part version as is, drops a zero fourth part, and keeps a non-zero
        // one.
        Assert.Equal("1.2.3", VersionUtil.Format(new Version(1, 2, 3)));
        Assert.Equal("1.2", VersionUtil.Format(new Version(1, 2)));
        Assert.Equal("1.2.3.4", VersionUtil.Format(new Version(1, 2, 3, 4)));
        Assert.Equal("1.0.0", VersionUtil.Format(new Version(1, 0, 0, 0)));
    }

    [Fact]
    public void LogPanelWrapsWithAHangingIndentAndHoldsBackAnOpenLine() => UiThread.Run(() =>
    {
        using var view = new NotesView { Bounds = new Rectangle(0, 0, 400, 300) };
        var words = string.Join(" ", Enumerable.Repeat("wrapping", 40));
        // A line longer than the 400-pixel view, starting with two spaces, then an unfinished line
        // without a newline.
        view.AppendText("  " + words + "\n");
        view.AppendText("open");

        // Reads the private _wrapped rows and each row's Text by reflection.
        var rows = ((IEnumerable)typeof(NotesView).GetField("_wrapped", System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance)!.GetValue(view)!)
            .Cast<object>().Select(r => (string)r.GetType().GetProperty("Text")!.GetValue(r)!).ToList();
        Assert.True(rows.Count > 2);
        Assert.StartsWith("  wrapping", rows[0]);
        // Continuation rows take a hanging indent two spaces deeper than the first row.
        Assert.All(rows.Skip(1), r => Assert.StartsWith("    wrapping", r));
        Assert.Equal(words, string.Join(" ", rows.Select(r => r.Trim())));
        // AllText keeps the original text with the newline as Environment.NewLine, and the
        // unfinished line held at the end.
        Assert.Equal("  " + words + Environment.NewLine + "open", view.AllText);

        // Appending continues the held line, and a CRLF becomes a single Environment.NewLine.
        view.AppendText(" line\r\n");
        Assert.EndsWith("open line" + Environment.NewLine, view.AllText);
        return true;
    });

    [Fact]
    public void ShortcutsWaitForTheLauncherInAppData()
    {
        // The test runner is not at InstalledLauncherExePath, so only the explanatory message
        // comes back.
        Assert.Equal(new[] { "Shortcuts were not created because the launcher is not in AppData yet." },
            LauncherInstall.CreateUserShortcuts());
    }
}
