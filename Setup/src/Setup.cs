/*
 * Installs a game from an embedded zip into a per-user folder, using a small WinForms window or a
 * headless /test mode. The window checks that the folder can be written to, then runs Setup's
 * steps on a background thread: Unpack, then the Start-menu shortcut, the optional Desktop
 * shortcut, and finally Register. Register sums the sizes of the files already in the folder, so
 * it has to run after Unpack. Progress and the final result reach the UI thread through
 * BeginInvoke. After a successful install, the field named installed switches the main button from
 * installing to launching the game.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Installer with nothing to extract by hand: it unpacks the embedded zip into the chosen folder, adds shortcuts,
/// copies an uninstaller and registers an uninstall entry. The logo comes from the resources and the icon from the exe.
/// </summary>
static class Setup
{
    /// <summary>
    /// Name is the display name, but it also forms the game's exe and shortcut file names, the
    /// default folder and the process name looked up before installing.
    /// </summary>
    public const string Name = "Dinosaur Racing X-Treme Demo";
    public const string Version = "2.0";
    public const string Publisher = "Example Games Ltd.";
    /// <summary>
    /// The uninstall key sits under HKCU in Register, so no administrator rights are needed to
    /// write it.
    /// </summary>
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DinosaurRacingXtremeDemo";

    [STAThread]
    static int Main(string[] args)
    {
        // /test <folder>: headless mode to check the installer (unpack only)
        if (args.Length == 2 && args[0] == "/test") { Unpack(args[1], null); return 0; }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Window());
        return 0;
    }

    /// <summary>
    /// The default path is under the user's local application data, for example
    /// LocalAppData\Programs\&lt;Name&gt;, which is writable without elevation.
    /// </summary>
    public static string DefaultFolder() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Name);

    static Stream Resource(string name) => Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

    /// <summary>Unpacks game.zip omitting the top folder, and adds Uninstall.exe.</summary>
    public static void Unpack(string dir, Action<double> progress)
    {
        // The directory is created first, so the later GetFullPath prefix check compares against a
        // folder that exists.
        Directory.CreateDirectory(dir);
        using (var zip = new ZipArchive(Resource("game.zip"), ZipArchiveMode.Read))
        {
            // The first pass sums the uncompressed sizes so the second pass can report a fraction:
            // with files of 100 and 300 bytes, progress reaches 0.25 after the first one.
            long total = 0, done = 0;
            foreach (var e in zip.Entries) total += e.Length;
            foreach (var e in zip.Entries)
            {
                // drop the top folder (e.g. "Dinosaur Racing X-Treme Demo/")
                int slash = e.FullName.IndexOf('/');
                // Only the first path segment is removed, so "Top/data/a.bin" becomes
                // "data/a.bin", and an entry with no slash keeps its full name.
                string rel = slash >= 0 ? e.FullName.Substring(slash + 1) : e.FullName;
                // Entries that are the top folder itself or end in "/" are directory entries with
                // no data, so they are skipped.
                if (rel == "" || rel.EndsWith("/")) continue;
                string dest = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', '\\')));
                if (!dest.StartsWith(Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase)) continue;   // stay inside the folder
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                using (var src = e.Open())
                using (var outp = File.Create(dest))
                {
                    byte[] buf = new byte[65536]; int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        outp.Write(buf, 0, n);
                        done += n;
                        // An archive whose total is 0 reports 1 straight away instead of dividing
                        // by zero.
                        if (progress != null) progress(total > 0 ? (double)done / total : 1);
                    }
                }
            }
        }
        // Uninstall.exe is written after the game files, so it replaces any file of that name that
        // came from the zip.
        using (var src = Resource("Uninstall.exe"))
        using (var outp = File.Create(Path.Combine(dir, "Uninstall.exe")))
            src.CopyTo(outp);
    }

    /// <summary>Shortcut through the Windows Script Host (no COM interop required).</summary>
    public static void Shortcut(string lnk, string target, string dir)
    {
        // The shell object is bound late through its ProgID, and every property and method is
        // reached with InvokeMember.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object sh = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
        Type st = sc.GetType();
        st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
        st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { dir });
        // The ",0" suffix picks the first icon inside the target exe.
        st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
        st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { Name });
        st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }

    public static void Register(string dir)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key))
        {
            string exe = Path.Combine(dir, "Dinosaur Racing X-Treme Demo.exe");
            k.SetValue("DisplayName", Name);
            k.SetValue("DisplayVersion", Version);
            k.SetValue("Publisher", Publisher);
            k.SetValue("DisplayIcon", exe + ",0");
            k.SetValue("InstallLocation", dir);
            k.SetValue("UninstallString", "\"" + Path.Combine(dir, "Uninstall.exe") + "\"");
            // Both flags are DWORD 1, so Windows offers only removal for this entry.
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            long bytes = 0;
            foreach (FileInfo f in new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories)) bytes += f.Length;
            // EstimatedSize is in kilobytes: 200 MB of files, 209,715,200 bytes, is stored as
            // 204800.
            k.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
        }
    }
}

class Window : Form
{
    static readonly Color Bg = Color.FromArgb(22, 18, 14);
    static readonly Color Gold = Color.FromArgb(255, 210, 31);
    static readonly Color Purple = Color.FromArgb(77, 31, 140);
    TextBox folder = new TextBox();
    Button browse = new Button(), go = new Button(), close = new Button();
    CheckBox desktop = new CheckBox();
    ProgressBar bar = new ProgressBar();
    Label status = new Label();
    /// <summary>
    /// Null until Finished succeeds; afterwards it holds the install folder, and the go button
    /// launches the game from there.
    /// </summary>
    string installed;

    public Window()
    {
        Text = Setup.Name + " Setup";
        // The window icon is taken from the running exe, so no separate icon resource is needed.
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Bg;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(620, 420);

        PictureBox logo = new PictureBox();
        logo.Image = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"));
        logo.SizeMode = PictureBoxSizeMode.Zoom;
        logo.SetBounds(60, 14, 500, 150);
        Controls.Add(logo);

        Label where = new Label(); where.Text = "Install to:"; where.SetBounds(30, 180, 560, 22); Controls.Add(where);
        folder.Text = Setup.DefaultFolder(); folder.SetBounds(30, 204, 460, 26); Controls.Add(folder);
        Style(browse, "Change...", Color.FromArgb(60, 50, 40));
        browse.SetBounds(500, 202, 90, 30);
        browse.Click += delegate {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = "Choose where to install " + Setup.Name + ". It needs a folder you can save in (not Program Files).";
                if (d.ShowDialog(this) == DialogResult.OK) folder.Text = Path.Combine(d.SelectedPath, Setup.Name);
            }
        };
        Controls.Add(browse);
        desktop.Text = "Put a shortcut on the Desktop"; desktop.Checked = true;
        desktop.SetBounds(30, 244, 560, 26); Controls.Add(desktop);
        // A Maximum of 1000 gives per-mille steps; a progress value p is shown as (int)(p * 1000).
        bar.SetBounds(30, 284, 560, 22); bar.Maximum = 1000; Controls.Add(bar);
        status.Text = "Ready to install. It needs about 200 MB of space.";
        status.SetBounds(30, 312, 560, 44); status.ForeColor = Color.FromArgb(226, 213, 195); Controls.Add(status);

        Style(go, "INSTALL", Purple); go.SetBounds(330, 362, 150, 42);
        // The same button installs first and plays afterwards, depending on whether installed is
        // set.
        go.Click += delegate { if (installed == null) Install(); else Play(); };
        Controls.Add(go);
        Style(close, "Cancel", Color.FromArgb(60, 50, 40)); close.SetBounds(490, 362, 100, 42);
        close.Click += delegate { Close(); };
        // The title bar's close box is refused too while Close is disabled, so an install runs to its end.
        FormClosing += delegate (object sender, FormClosingEventArgs e) { if (!close.Enabled) e.Cancel = true; };
        Controls.Add(close);
        AcceptButton = go;
    }

    static void Style(Button b, string text, Color c)
    {
        b.Text = text;
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = c; b.ForeColor = Gold;
        b.FlatAppearance.BorderColor = Gold;
        b.FlatAppearance.BorderSize = 2;
        b.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
    }

    void Install()
    {
        // The write test runs before any control is disabled, so a bad folder only shows a message
        // and leaves the form usable.
        string dir = folder.Text.Trim();
        try
        {
            dir = Path.GetFullPath(dir);
            Directory.CreateDirectory(dir);
            string test = Path.Combine(dir, "write_test.tmp");
            File.WriteAllText(test, ""); File.Delete(test);
        }
        catch (Exception)
        {
            MessageBox.Show(this, "Setup can't write to that folder. Pick another one (for example in Documents).", Setup.Name);
            return;
        }
        // The lookup uses Setup.Name as the process name, matching the exe name the shortcuts
        // point to.
        if (Process.GetProcessesByName(Setup.Name).Length > 0)
        {
            MessageBox.Show(this, "The game is running. Close it first, then press Install again.", Setup.Name);
            return;
        }
        // Every input is locked, including Close, which together with the FormClosing handler
        // keeps the window open until Finished runs.
        go.Enabled = browse.Enabled = folder.Enabled = desktop.Enabled = close.Enabled = false;
        status.Text = "Installing...";
        // The checkbox is read here on the UI thread, because the worker thread must not touch
        // controls.
        bool shortcut = desktop.Checked;
        new Thread(delegate () {
            string error = null;
            try
            {
                // Each progress report is posted to the UI thread with BeginInvoke, so the worker
                // never waits for the form to redraw.
                Setup.Unpack(dir, delegate (double p) { BeginInvoke((Action)delegate { bar.Value = (int)(p * bar.Maximum); }); });
                string exe = Path.Combine(dir, Setup.Name + ".exe");
                Setup.Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Setup.Name + ".lnk"), exe, dir);
                if (shortcut) Setup.Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Setup.Name + ".lnk"), exe, dir);
                Setup.Register(dir);
            }
            catch (Exception ex) { error = ex.Message; }
            // Finished is posted whether or not an error occurred, so Close is re-enabled in both
            // cases.
            BeginInvoke((Action)delegate { Finished(dir, error); });
        }) { IsBackground = true }.Start();
    }

    void Finished(string dir, string error)
    {
        close.Enabled = true;
        if (error != null)
        {
            status.Text = "Something went wrong: " + error;
            // On an error every input is unlocked again and installed stays null, so pressing the
            // button retries the install.
            go.Enabled = browse.Enabled = folder.Enabled = desktop.Enabled = true;
            return;
        }
        installed = dir;
        bar.Value = bar.Maximum;
        // The message reads desktop.Checked, which cannot change during the install because the
        // box was disabled until now.
        status.Text = "Installed! It's in your Start menu" + (desktop.Checked ? " and on your Desktop." : ".") + (Setup.Name.EndsWith("Demo") ? " Have fun!" : " The first time it starts, it asks for your purchase code.");
        go.Text = "PLAY NOW"; go.Enabled = true;
        close.Text = "Close";
    }

    void Play()
    {
        try { Process.Start(new ProcessStartInfo(Path.Combine(installed, Setup.Name + ".exe")) { WorkingDirectory = installed }); }
        catch (Exception ex) { MessageBox.Show(this, "The game couldn't start.\n\n" + ex.Message, Setup.Name); return; }
        Close();
    }
}
