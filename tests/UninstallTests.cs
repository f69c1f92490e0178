/*
 * Runs the built Uninstall.exe as a separate Mono process against a registered install and answers
 * its message boxes by window title with key presses. Installed builds the shared starting state:
 * an unpacked, registered folder with a save file and a Desktop shortcut. Each test then checks
 * the exit code and what is left on disk and in the registry. Tests that leave the registry entry
 * or shortcut behind delete them at the end, because every test uses the same key and shortcut
 * path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class UninstallTests
{
    /// <summary>
    /// Asks is the title of the question boxes; Tells is the title of the closing message.
    /// </summary>
    const string Asks = "Uninstall Dinosaur Racing X-Treme Demo", Tells = "Dinosaur Racing X-Treme Demo";
    static readonly string Shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Tells + ".lnk");

    /// <summary>An install with its uninstall entry, a Desktop shortcut and a save, and Uninstall.exe started
    /// from it.</summary>
    static string Installed(out Process uninstall)
    {
        string dir = Desktop.Unpacked();
        Setup.Register(dir);
        Directory.CreateDirectory(Path.Combine(dir, "Saves"));
        File.WriteAllText(Path.Combine(dir, "Saves", "slot1.sav"), "progress");
        // Creating the Desktop folder first lets the shortcut be written on machines that have no
        // Desktop folder yet.
        Directory.CreateDirectory(Path.GetDirectoryName(Shortcut));
        File.WriteAllText(Shortcut, "");
        // The uninstaller starts with the install folder as its working directory, as it would
        // when launched from there.
        uninstall = Desktop.Mono(dir, Path.Combine(dir, "Uninstall.exe"));
        return dir;
    }

    [Fact]
    public void KeepingTheSavesRemovesTheRestAndLeavesTheFolderWithTheSaves()
    {
        string dir = Installed(out Process uninstall);
        // Yes is the first question's default and No the second's; then OK.
        Desktop.Answer(Asks, Desktop.Answer(Asks, null, "Return"), "Return");
        Desktop.Answer(Tells, null, "Return");
        Assert.Equal(0, Desktop.Ended(uninstall));
        Assert.False(Directory.Exists(Path.Combine(dir, "data")));
        Assert.False(File.Exists(Path.Combine(dir, "Dinosaur Racing X-Treme Demo.exe")));
        Assert.False(File.Exists(Path.Combine(dir, "LICENSES.txt")));
        Assert.False(File.Exists(Shortcut));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Desktop.Key));
        Assert.True(File.Exists(Path.Combine(dir, "Saves", "slot1.sav")));
        // Uninstall.exe is still running while the rest is removed, so its own removal is awaited
        // after the process ends.
        Desktop.WaitFor(() => !File.Exists(Path.Combine(dir, "Uninstall.exe")));
        // The folder stays because the kept save file is still in it.
        Assert.True(Directory.Exists(dir));
    }

    [Fact]
    public void DeletingTheSavesTooLeavesNoFolder()
    {
        string dir = Installed(out Process uninstall);
        // Tab moves from No, the default, to Yes.
        Desktop.Answer(Asks, Desktop.Answer(Asks, null, "Return"), "Tab space");
        Desktop.Answer(Tells, null, "Return");
        Assert.Equal(0, Desktop.Ended(uninstall));
        // With the saves gone too, the folder itself is removed, which may happen after the
        // process exits.
        Desktop.WaitFor(() => !Directory.Exists(dir));
    }

    [Fact]
    public void AnyAnswerButYesRemovesNothing()
    {
        string dir = Installed(out Process uninstall);
        // On the first question Tab moves from Yes, the default, to No; the uninstaller still
        // exits with code 0.
        Desktop.Answer(Asks, null, "Tab space");
        Assert.Equal(0, Desktop.Ended(uninstall));
        Assert.True(File.Exists(Path.Combine(dir, "Dinosaur Racing X-Treme Demo.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "Uninstall.exe")));
        Assert.True(File.Exists(Shortcut));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(Desktop.Key));
        // Nothing was removed, so the test deletes the entry and shortcut itself before the next
        // test.
        Registry.CurrentUser.DeleteSubKeyTree(Desktop.Key, false);
        File.Delete(Shortcut);
    }

    [Fact]
    public void AFileThatCantBeRemovedEndsInAMessageWithExitCodeOneAndKeepsUninstall()
    {
        string dir = Installed(out Process uninstall), locked = Path.Combine(dir, "data", "placeholder.txt");
        // Root may delete anything, so the file is made immutable.
        Desktop.Printed("chattr", "+i \"" + locked + "\"");
        try
        {
            Desktop.Answer(Asks, Desktop.Answer(Asks, null, "Return"), "Return");
            Desktop.Answer(Tells, null, "Return");
            Assert.Equal(1, Desktop.Ended(uninstall));
        }
        finally { Desktop.Printed("chattr", "-i \"" + locked + "\""); }
        // Longer than cmd.exe would wait before deleting it.
        Thread.Sleep(3000);
        // After a failed removal, Uninstall.exe must remain so the user can run it again.
        Assert.True(File.Exists(Path.Combine(dir, "Uninstall.exe")));
        Registry.CurrentUser.DeleteSubKeyTree(Desktop.Key, false);
        File.Delete(Shortcut);
    }
}
