using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>Runs the programs as a user does: under Mono, on the Xvfb display, answered with xdotool.</summary>
static class Desktop
{
    public const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DinosaurRacingXtremeDemo";
    static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string BuiltUninstall = Path.Combine(Output, "Uninstall.exe");

    public static string NewFolder() => Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));

    /// <summary>A new folder that `Setup.exe /test` has unpacked into.</summary>
    public static string Unpacked()
    {
        string dir = NewFolder();
        Assert.Equal(0, Ended(Mono(Output, Path.Combine(Output, "Setup.exe"), "/test", dir)));
        return dir;
    }

    /// <summary>Starts an exe under Mono in the folder given, with stubs/ on PATH.</summary>
    public static Process Mono(string workingFolder, params string[] args)
    {
        var info = new ProcessStartInfo("mono", string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, WorkingDirectory = workingFolder };
        info.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Output, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(info);
    }

    public static int Ended(Process p)
    {
        Assert.True(p.WaitForExit(60000));
        return p.ExitCode;
    }

    public static void WaitFor(Func<bool> done)
    {
        bool ok = false;
        for (int i = 0; i < 100 && !(ok = done()); i++) Thread.Sleep(100);
        Assert.True(ok);
    }

    /// <summary>Waits for a window titled exactly so, other than the one answered before, gives it focus and
    /// presses the keys.</summary>
    public static string Answer(string title, string before, string keys)
    {
        string id = null;
        WaitFor(() => (id = Printed("xdotool", "search --name \"^" + title + "$\"").Split('\n').FirstOrDefault(w => w != "" && w != before)) != null);
        Printed("xdotool", "windowfocus --sync " + id + " key " + keys);
        return id;
    }

    public static string Printed(string program, string args)
    {
        using (Process p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text.Trim();
        }
    }
}
