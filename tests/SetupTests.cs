/*
 * Exercises the setup program under Mono: unpacking the packed game, writing the per-user
 * uninstall registry entry, and driving the setup window through its install and play buttons. The
 * tests share fixed locations such as the registry key Desktop.Key, so the assembly turns off
 * parallel test runs, and any test that registers removes that key in a finally block. Window
 * tests call Show before reading controls and pump messages with Application.DoEvents while
 * polling, so the form's status updates get processed.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SetupTests
{
    [Fact]
    public void TestSwitchUnpacksTheGameWithoutItsTopFolderAndAddsUninstall()
    {
        string dir = Desktop.Unpacked();
        Assert.True(File.Exists(Path.Combine(dir, "Dinosaur Racing X-Treme Demo.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "LICENSES.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "data", "placeholder.txt")));
        Assert.Equal(File.ReadAllBytes(Desktop.BuiltUninstall), File.ReadAllBytes(Path.Combine(dir, "Uninstall.exe")));
    }

    [Fact]
    public void RegisterWritesTheUninstallEntryUnderTheCurrentUser()
    {
        string dir = Desktop.Unpacked();
        Setup.Register(dir);
        // Measured after Register, over every file in the folder; the entry stores whole KiB, so
        // 3000 bytes gives 2.
        long bytes = new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        try
        {
            // If Register wrote nothing, OpenSubKey returns null and the first GetValue throws,
            // which fails the test.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Desktop.Key))
            {
                Assert.Equal("Dinosaur Racing X-Treme Demo", k.GetValue("DisplayName"));
                Assert.Equal("2.0", k.GetValue("DisplayVersion"));
                Assert.Equal("Example Games Ltd.", k.GetValue("Publisher"));
                Assert.Equal(dir, k.GetValue("InstallLocation"));
                // The path is quoted because the executable's folder and name can contain spaces.
                Assert.Equal("\"" + Path.Combine(dir, "Uninstall.exe") + "\"", k.GetValue("UninstallString"));
                // Assert.Equal compares boxed values here, so the entry matches only if it was
                // stored as a 32-bit integer, not as a string or 64-bit value.
                Assert.Equal((int)(bytes / 1024), k.GetValue("EstimatedSize"));
            }
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(Desktop.Key, false); }
    }

    [Fact]
    public void WindowOpensWithTheLogoAndTheDefaultFolder()
    {
        using (Window w = new Window())
        {
            w.Show();
            Assert.Equal("Dinosaur Racing X-Treme Demo Setup", w.Text);
            Assert.Equal(new Size(500, 150), w.Controls.OfType<PictureBox>().Single().Image.Size);
            Assert.Equal(Setup.DefaultFolder(), w.Controls.OfType<TextBox>().Single().Text);
        }
    }

    [Fact]
    public void InstallUnpacksThenReportsTheFailedShortcutAndLetsTheUserTryAgain()
    {
        string dir = Desktop.NewFolder();
        using (Window w = new Window())
        {
            w.Show();
            w.Controls.OfType<TextBox>().Single().Text = dir;
            // The status label is found by its starting text before the click, and the same
            // reference is read later while its text changes.
            Label status = w.Controls.OfType<Label>().Single(l => l.Text.StartsWith("Ready"));
            // The accept button serves as INSTALL here and, once the window holds an install
            // folder, as the play button.
            Button go = (Button)w.AcceptButton;
            go.PerformClick();
            // The close box, as Close(), is refused while the install runs.
            w.Close();
            Assert.False(w.IsDisposed);
            // DoEvents inside the poll lets the form handle the install's completion and update
            // the label on this thread.
            Desktop.WaitFor(() => { Application.DoEvents(); return status.Text != "Installing..."; });
            // Mono has no Windows Script Host, so the Start-menu shortcut fails once the game is unpacked.
            Assert.StartsWith("Something went wrong: ", status.Text);
            Assert.True(File.Exists(Path.Combine(dir, "Dinosaur Racing X-Treme Demo.exe")));
            Assert.True(go.Enabled);
            Assert.Equal("INSTALL", go.Text);
        }
    }

    [Fact]
    public void PlayNowStartsTheGameInTheInstallFolderAndClosesSetup()
    {
        string dir = Desktop.Unpacked(), pid = "";
        Window w = new Window();
        w.Show();
        // No install succeeds under Mono (see above), so the window is handed the folder that one leaves.
        typeof(Window).GetField("installed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(w, dir);
        ((Button)w.AcceptButton).PerformClick();
        Assert.True(w.IsDisposed);
        // pgrep -f matches the full command line, so only the game started from this folder is
        // found; polling ends once a process id is printed.
        Desktop.WaitFor(() => (pid = Desktop.Printed("pgrep", "-f \"" + dir + "/Dinosaur Racing X-Treme Demo.exe\"")) != "");
        // The process's working directory is read through its /proc symlink, and the game is
        // killed even if the check fails.
        try { Assert.Equal(dir, Desktop.Printed("readlink", "/proc/" + pid + "/cwd")); }
        finally { Process.GetProcessById(int.Parse(pid)).Kill(); }
    }
}
