using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Where the launcher keeps its files, its settings, and how it runs the Python tools.
internal static class Game
{
    // The folder of Launcher.exe.
    public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;

    public static string Private(string name) { return Path.Combine(Root, "private", name); }

    public static string Jukebox() { return Path.Combine(Root, "jukebox"); }

    // The built game, written by tools\build_game.py.
    public static string Runner { get { return Path.Combine(Private("game"), "game.exe"); } }

    static string SettingsFile { get { return Private("settings.json"); } }

    // A missing or unreadable file loads as no settings.
    public static Dictionary<string, object> LoadSettings()
    {
        try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsFile)) ?? new Dictionary<string, object>(); }
        catch (Exception) { return new Dictionary<string, object>(); }
    }

    public static void SaveSettings(Dictionary<string, object> settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
        File.WriteAllText(SettingsFile, new JavaScriptSerializer().Serialize(settings));
    }

    // A number read back from JSON comes as int, long or decimal.
    public static int Int(Dictionary<string, object> settings, string key, int fallback)
    {
        object value;
        if (!settings.TryGetValue(key, out value) || !(value is int || value is long || value is decimal)) return fallback;
        decimal number = Convert.ToDecimal(value);
        return number >= int.MinValue && number <= int.MaxValue ? (int)number : fallback;
    }

    public static bool Bool(Dictionary<string, object> settings, string key, bool fallback)
    {
        object value;
        return settings.TryGetValue(key, out value) && value is bool ? (bool)value : fallback;
    }

    public static string Str(Dictionary<string, object> settings, string key, string fallback)
    {
        object value;
        return settings.TryGetValue(key, out value) && value is string ? (string)value : fallback;
    }

    public static string ScreenShape(Dictionary<string, object> settings)
    {
        return Str(settings, "screen", Bool(settings, "widescreen", true) ? "16:9" : "4:3");
    }

    // The primary display's own shape when it is wider than 16:9 and narrower than 32:9.
    public static string UltrawideShape()
    {
        int w = Screen.PrimaryScreen.Bounds.Width, h = Screen.PrimaryScreen.Bounds.Height, a = w, b = h;
        while (b != 0) { int t = a % b; a = b; b = t; }
        return w * 9 > h * 16 && w * 9 < h * 32 ? w / a + ":" + h / a : "21:9";
    }

    public static bool IsIso(string path)
    {
        return path != null && File.Exists(path) &&
            (path.EndsWith(".iso", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".xiso", StringComparison.OrdinalIgnoreCase));
    }

    // The first Python interpreter on PATH, or null.
    public static string Python
    {
        get
        {
            return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Select(dir => dir.Trim('"')).Where(dir => dir != "")
                .SelectMany(dir => new[] { "python.exe", "python3", "python" }.Select(name => Path.Combine(dir, name)))
                .FirstOrDefault(File.Exists);
        }
    }

    // Runs a script under Root, unbuffered, handing each line it prints to output.
    public static Process StartPython(string script, string arguments, Action<string> output)
    {
        var path = Path.Combine(Root, script.Replace('\\', Path.DirectorySeparatorChar));
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(Python, "-u \"" + path + "\" " + arguments)
            {
                WorkingDirectory = Root, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            }
        };
        DataReceivedEventHandler read = (sender, e) => { if (e.Data != null) output(e.Data); };
        process.OutputDataReceived += read;
        process.ErrorDataReceived += read;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    // The user's own folder stays out of the dialogs.
    public static string RedactPrivate(string path)
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return profile != "" && path.StartsWith(profile, StringComparison.OrdinalIgnoreCase) ? "%USERPROFILE%" + path.Substring(profile.Length) : path;
    }
}
