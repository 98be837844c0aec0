using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class LauncherTests : Fixtures
{
    static void Press(LauncherForm form, params Keys[] keys)
    {
        foreach (var key in keys) Call(form, "Press", key);
    }

    static int[] Cursor(LauncherForm form)
    {
        return new[] { Get<int>(form, "menu"), Get<int>(form, "row"), Get<bool>(form, "inPage") ? 1 : 0 };
    }

    [Fact]
    public void SettingsLoadIntoTheRowsAndClosingWritesThemBack()
    {
        Write("private/settings.json", "{\"height\":720,\"msaa\":4,\"smaa\":false,\"sharpen\":\"high\",\"screen\":\"24:10\"," +
            "\"hitVoiceVolume\":\"loud\",\"checkUpdates\":false,\"lifeBarColour\":\"red\",\"koReplay\":\"off\",\"fightHud\":\"none\",\"displayMode\":\"window\"}");
        var form = new LauncherForm(null);
        Assert.Equal(new[] { 1, 2, 0, 3, 3, 3, 0 }, new[] { "resolution", "msaa", "smaa", "sharpen", "screen", "voiceSetting", "checkAtStart" }
            .Select(row => Get<Row>(form, row).Index));
        Get<Row>(form, "resolution").Index = 2;
        Get<Row>(form, "smaa").Index = 1;
        form.Show();
        form.Close();
        var saved = Game.LoadSettings();
        Assert.Equal(1080, saved["height"]);
        Assert.Equal(true, saved["smaa"]);
        Assert.Equal("24:10", saved["screen"]);
        Assert.Equal(new object[] { 4, "high", "loud", false, "red", "off", "none", "window" },
            new[] { "msaa", "sharpen", "hitVoiceVolume", "checkUpdates", "lifeBarColour", "koReplay", "fightHud", "displayMode" }.Select(key => saved[key]));
    }

    [Fact]
    public void UnreadableOrOutOfRangeSettingsFallBackToTheDefaults()
    {
        Write("private/settings.json", "{\"msaa\":3000000000,\"smaa\":\"yes\",\"widescreen\":false}");
        var form = new LauncherForm(null);
        Assert.Equal(new[] { 5, 1, 0 }, new[] { "msaa", "smaa", "screen" }.Select(row => Get<Row>(form, row).Index));
        Write("private/settings.json", "{not json");
        Assert.Equal(1, Get<Row>(new LauncherForm(null), "screen").Index);
    }

    [Fact]
    public void KeysMoveThroughPagesAndRowsAndChangeValues()
    {
        var form = new LauncherForm(null);
        Assert.Equal(new[] { 0, 1, 1 }, Cursor(form));
        Press(form, Keys.Up, Keys.Up, Keys.Left);
        Assert.Equal(new[] { 0, 0, 0 }, Cursor(form));
        Press(form, Keys.Right, Keys.Right, Keys.Right, Keys.Right, Keys.Right, Keys.Right);
        Assert.Equal(5, Get<int>(form, "menu"));
        Press(form, Keys.Q, Keys.Q, Keys.Q, Keys.Q, Keys.Down, Keys.Down, Keys.Down);
        Assert.Equal(new[] { 1, 2, 1 }, Cursor(form));
        var smaa = Get<Row>(form, "smaa");
        Press(form, Keys.Left, Keys.Left);
        Assert.Equal(0, smaa.Index);
        Press(form, Keys.Right, Keys.Right);
        Assert.Equal(1, smaa.Index);
        Press(form, Keys.Left);
        for (int i = 0; i < 20; i++) Press(form, Keys.Down);
        Assert.Equal(new[] { 1, 10, 1 }, Cursor(form));
        Press(form, Keys.Return);
        Assert.Equal(1, smaa.Index);
    }

    [Fact]
    public void StartGameIsRefusedUntilBuiltThenClosesToPlay()
    {
        var form = new LauncherForm(null);
        Press(form, Keys.Up, Keys.Return);
        Assert.Equal(new[] { 0, 1, 1 }, Cursor(form));
        Assert.Equal("Build the game first", Get<string>(form, "notice"));
        Write(Game.Runner, "");
        form = new LauncherForm(null);
        form.Show();
        Press(form, Keys.Return);
        Assert.Equal("play", form.Tag);
        Assert.True(form.IsDisposed);
        Assert.True(File.Exists(Game.Private("settings.json")));
    }

    [Fact]
    public void EditVoicesWithoutTheVoiceEditorSaysToBuild()
    {
        var form = new LauncherForm(null);
        Press(form, Keys.Up, Keys.Up, Keys.Right, Keys.Right, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Return);
        Assert.Equal("Build the game to get the Voice Editor", Get<string>(form, "notice"));
    }
}
