using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// The uninstaller that Windows keeps in Apps &amp; features. It removes
/// the game from the PC and won't touch anything else: your Saves folder,
/// which holds your progress, is asked about separately and only deleted
/// if you say so.
/// </summary>
static class Uninstall
{
    const string Name = "Dinosaur Racing X-Treme Demo";
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DinosaurRacingXtremeDemo";

    [STAThread]
    static int Main(string[] args)
    {
        // The game and this uninstaller sit in the same folder, so the
        // folder holding this .exe is exactly what was installed.
        string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

        // Any answer but Yes, including closing the box, exits with 0 having removed nothing.
        if (MessageBox.Show(
                "Remove " + Name + " from this PC?", "Uninstall " + Name,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return 0;

        // Defaulting to "No" so that nobody loses their progress by mashing Enter.
        bool removeSaves = MessageBox.Show(
            "Delete your saves and progress too?\n\nChoose No to keep them, so they're still there if you install the game again.",
            "Uninstall " + Name, MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        try
        {
            Delete(Path.Combine(folder, "data"));
            foreach (string file in new[] { "Dinosaur Racing X-Treme Demo.exe", "LICENSES.txt" })
                if (File.Exists(Path.Combine(folder, file))) File.Delete(Path.Combine(folder, file));
            if (removeSaves) Delete(Path.Combine(folder, "Saves"));

            foreach (string shortcut in new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Name + ".lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Name + ".lnk") })
                if (File.Exists(shortcut)) File.Delete(shortcut);

            // Passing false means a key that is already gone throws nothing, so a second run gets
            // past this step.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }
        catch (Exception e)
        {
            MessageBox.Show("Some files couldn't be removed. Close the game if it's running and try again.\n\n" + e.Message, Name);
            // Returning here skips the self-delete, so Uninstall.exe stays behind for another try.
            return 1;
        }

        // This .exe can't delete itself while it's running, and what's left
        // is one .exe (plus Saves if we were told to keep it) so it's simpler
        // to hand the rest to a command that runs once this window is away.
        string me = Path.Combine(folder, "Uninstall.exe");
        // The commands are joined with &, so each runs even if the one before fails. Without /s,
        // rmdir only removes the folder once it is empty, so a kept Saves folder keeps the install
        // folder in place.
        Process.Start(new ProcessStartInfo("cmd.exe",
            "/c timeout /t 2 /nobreak >nul & del /f /q \"" + me + "\" & rmdir \"" + folder + "\"")
            { CreateNoWindow = true, UseShellExecute = false });

        MessageBox.Show(
            Name + " has been removed." + (removeSaves ? "" : "\n\nYour saves were kept in:\n" + Path.Combine(folder, "Saves")),
            Name);
        return 0;
    }

    /// <summary>
    /// A missing folder is skipped, and an existing one goes with everything inside it.
    /// </summary>
    static void Delete(string path) { if (Directory.Exists(path)) Directory.Delete(path, true); }
}
