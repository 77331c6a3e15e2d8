/*
 * Runs MainForm on the shared UI thread against the test server and inspects its private controls
 * through reflection, so the field names used here must match MainForm's. It checks which button
 * and status the startup update check leaves for a fresh, current and outdated install, that the
 * Razor checkbox saves launcher.json at once, that disposing the form with an owned dialog does
 * not throw, and that moving an installation moves both trees or refuses an occupied destination.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using FenleDor.Models;
using FenleDor.Skin;

namespace FenleDor.Tests;

public class MainFormTests : InstallTest
{
    /// <summary>Runs the window as Program.Main does until its update check ends; returns the
    /// primary button's text, when shown, and the status line.</summary>
    private string CheckOnOpen() => UiThread.Run(() =>
    {
        using var form = new MainForm();
        var status = Private<SkinLabel>(form, "_statusLabel");
        var button = Private<Control>(form, "_primaryButton");
        var result = "";
        // A twenty-second deadline stops a check that never settles, so the test still ends with
        // whatever status is showing.
        var until = DateTime.UtcNow.AddSeconds(20);
        using var poll = new System.Windows.Forms.Timer { Interval = 20, Enabled = true };
        poll.Tick += (_, _) =>
        {
            // The two interim texts mean the check is still running; keep polling until another
            // text appears or time runs out.
            if (status.Text is "Ready." or "Checking for updates…" && DateTime.UtcNow < until) return;
            // Yields button text and status joined by " | " when the button is visible, else the
            // status alone.
            result = (button.Visible ? button.Text + " | " : "") + status.Text;
            form.Close();
        };
        // Blocks until the tick handler closes the form.
        Application.Run(form);
        return result;
    });

    [Fact]
    public void UpdateCheckOffersInstallThenReportsUpToDate()
    {
        // One published client file under publish id 7, with nothing yet installed on disk.
        var client = Publish("Client", "ClassicUO.exe", Encoding.UTF8.GetBytes("client"));
        var manifest = new UpdateManifest { Publish = 7, Description = "Adding Housing B", Files = { client } };
        Server.Files["manifest.json"] = Encoding.UTF8.GetBytes(Json(manifest));

        // With no client installed the window offers Install and asks for the location to be
        // reviewed.
        Assert.Equal("Install | Review the install location, then click Install.", CheckOnOpen());
        // The check records its time in version.json even before anything is installed.
        Assert.NotNull(JsonSerializer.Deserialize<LocalState>(File.ReadAllText(Config.LocalStatePath))!.LastCheckUtc);

        // The client exe is present and the recorded version equals the manifest's, so no button
        // shows and the status is the formatted publish id and description.
        Write(Config.ClientExe, Encoding.UTF8.GetBytes("client"));
        File.WriteAllText(Config.LocalStatePath, "{\"version\":\"7\"}");
        Assert.Equal("Publish 7 Adding Housing B", CheckOnOpen());

        // A lower recorded id makes the window offer the update, naming both ids.
        File.WriteAllText(Config.LocalStatePath, "{\"version\":\"6\"}");
        Assert.Equal("Update Available! | Update available: Publish 7 (you have Publish 6).", CheckOnOpen());
    }

    [Fact]
    public void RazorCheckBoxIsSavedAtOnce()
    {
        var saved = UiThread.Run(() =>
        {
            using var form = new MainForm();
            // Setting Checked triggers the save; the file is read before the form is disposed.
            Private<SkinCheckBox>(form, "_razorCheck").Checked = true;
            return File.ReadAllText(Path.Combine(Config.DefaultInstallRoot, "launcher.json"));
        });
        Assert.True(JsonSerializer.Deserialize<LauncherConfig>(saved)!.EnableRazor);
        Assert.True(Config.EnableRazor);
    }

    [Fact]
    public void DisposingAfterADialogDoesNotThrow() => Assert.True(UiThread.Run(() =>
    {
        Server.Dispose(); // the startup check finds no server, so no request is in flight at the end
        var form = new MainForm();
        form.Show();
        // An owned but unshown dialog is still alive when its owner is disposed.
        using var dialog = new Form { Owner = form };
        form.Dispose();
        return form.IsDisposed;
    }));

    [Fact]
    public void RelocateMovesBothTreesAndRefusesAnOccupiedDestination()
    {
        // MoveInstallation is private and static, so it is invoked by reflection, and its
        // exceptions arrive wrapped in TargetInvocationException.
        var move = typeof(MainForm).GetMethod("MoveInstallation", BindingFlags.NonPublic | BindingFlags.Static)!;
        var from = Config.InstallRoot;
        var to = Path.Combine(Temp, "Moved", "BrinoDor");
        Write(Path.Combine(from, "ClassicUO_NB", "ClassicUO.exe"), new byte[] { 1 });
        Write(Path.Combine(from, "Source", "tiledata.mul"), new byte[] { 2 });

        // Both the ClassicUO_NB and Source trees move, and the old root is removed.
        move.Invoke(null, new object[] { from, to });
        Assert.True(File.Exists(Path.Combine(to, "ClassicUO_NB", "ClassicUO.exe")));
        Assert.True(File.Exists(Path.Combine(to, "Source", "tiledata.mul")));
        Assert.False(Directory.Exists(from));

        // The destination now holds an installation, so the second move is refused and the new
        // source file stays where it is.
        Write(Path.Combine(from, "Source", "tiledata.mul"), new byte[] { 3 });
        var refused = Assert.Throws<TargetInvocationException>(() => move.Invoke(null, new object[] { from, to }));
        Assert.IsType<InvalidOperationException>(refused.InnerException);
        Assert.True(File.Exists(Path.Combine(from, "Source", "tiledata.mul")));
    }
}
