using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

// The launcher's jobs that run the Python tools, here the stand-ins from stubs/tools.
public class LauncherStandInTests : Fixtures
{
    // An ISO whose first MiB holds the id text, then the ADX streams.
    static string Iso(string id, params byte[][] streams)
    {
        return Write("private/" + id + ".iso", Encoding.ASCII.GetBytes("disc " + id + " ").Concat(new byte[100]).Concat(streams.SelectMany(s => s)).ToArray());
    }

    static int Finish(LauncherForm form)
    {
        var process = Get<Process>(form, "build");
        process.WaitForExit();
        int code = process.ExitCode;
        Call(form, "FinishBuild");
        return code;
    }

    [Fact]
    public void ADisc2IsoBuildsTheGame()
    {
        var form = new LauncherForm(Iso("disc2"));
        Assert.Equal(0, Finish(form));
        Assert.True(Get<bool>(form, "built"));
        Assert.Equal("Build complete. Choose Start Game to play", Get<string>(form, "notice"));
        Assert.Contains("Compiling", File.ReadAllLines(Game.Private("build.log")));
        Assert.True(File.Exists(Game.Runner));
    }

    [Fact]
    public void ADoa4DiscImportsItsTracksThenItsVoices()
    {
        var iso = Iso("doa4", AdxFile(2), new byte[50], AdxFile(1));
        Assert.Equal("doa4", Call(typeof(LauncherForm), "DetectDisc", iso));
        Assert.Equal("unknown", Call(typeof(LauncherForm), "DetectDisc", Iso("other")));
        var form = new LauncherForm(null);
        Call(form, "ImportDisc", iso, "doa4");
        Assert.Equal(0, Finish(form));
        Assert.Equal(new[] { "01.adx", "02.adx" }, File.ReadAllLines(Path.Combine(Game.Jukebox(), "doa4", "tracks.txt")).Select(line => line.Split('\t')[0]));
        Assert.Equal(AdxFile(1), File.ReadAllBytes(Path.Combine(Game.Jukebox(), "doa4", "02.adx")));
        Assert.Contains("DOA4", Get<Page[]>(form, "pages")[4].Info);
        Assert.True(File.Exists(Game.Private("import.log")));
        Assert.Equal("voices", Get<string>(form, "task"));
        Assert.Equal(0, Finish(form));
    }

    [Fact]
    public void AFinishedVoiceImportTurnsHitVoicesOnAndSavesIt()
    {
        Write("private/settings.json", "{\"hitVoices\":false}");
        var form = new LauncherForm(null);
        Call(form, "StartImport", Iso("doa4"), true, false);
        Assert.Equal(0, Finish(form));
        Assert.Equal(2, Get<Row>(form, "voiceSetting").Index);
        Assert.Equal(true, Game.LoadSettings()["hitVoices"]);
    }

    [Fact]
    public void AReleaseFindsANewerVersion()
    {
        var releases = Path.Combine(Root, "private", "releases");
        Directory.CreateDirectory(releases);
        foreach (var version in new[] { "1.0.2", "1.10.0", "0.9" })
            using (ZipFile.Open(Path.Combine(releases, version + ".zip"), ZipArchiveMode.Create)) { }
        Write("version.txt", "1.2.0\n");
        Environment.SetEnvironmentVariable("UPDATE_RELEASES", releases);
        var form = new LauncherForm(null);
        Call(form, "FinishUpdate", false, Updater.Run("check"), null, false);
        Assert.Equal("Version 1.10.0 is available. Choose Install", Get<Row>(form, "updateRow").Info);
    }
}
