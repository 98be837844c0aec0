using System;
using System.IO;

// Checks for and installs a newer release through tools\update.py.
internal static class Updater
{
    // Only a release carries version.txt beside Launcher.exe.
    public static bool Available { get { return File.Exists(Path.Combine(Game.Root, "version.txt")); } }

    // Runs "check" or "install" and returns the version it printed last, or null.
    public static string Run(string command)
    {
        string last = null;
        using (var process = Game.StartPython("tools\\update.py", command, delegate (string line) { last = line; }))
        {
            // The untimed wait also drains the output.
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException(last);
        }
        return last;
    }
}
