/*
 * Runs a borderless Windows Forms launcher that paints its own fixed 960x540 scene: a row of tabs,
 * one page of setting rows under them, a title bar with caption buttons and a help line at the
 * bottom. The constructor reads the saved settings once into Row objects, each holding an index
 * into its Names array, and Settings() turns those indexes back into the saved dictionary for
 * builds, imports and closing. Builds and disc imports run as one child Python process at a time
 * in the build field. Its output lines gather in buildLines under a lock, and a 500 ms timer shows
 * progress until FinishBuild handles the exit. Update checks and disc detection run on background
 * threads and return on the UI thread through BeginInvoke. Keyboard, gamepad polling and mouse all
 * go through Press, Accept and ChangeValue, which move the shared cursor (menu, row, inPage) that
 * OnPaint draws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

internal class LauncherForm : Form
{

    /// <summary>
    /// Indexes into pages. They must follow the order of the array built in the constructor: GAME
    /// 0, VIDEO 1, AUDIO 2, GAMEPLAY 3, JUKEBOX 4, UPDATE 5.
    /// </summary>
    const int GamePage = 0, AudioPage = 2, JukeboxPage = 4, UpdatePage = 5;
    const string DiscordUrl = "https://community.example/invite";

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Moves and resizes the form with one native SetWindowPos call on its handle instead of
    /// setting Bounds. Entering fullscreen uses it to cover the monitor, and AnimTick uses it to
    /// return to restoreBounds.
    /// </summary>
    void MoveWindowNoCopy(Rectangle r)
    {
        SetWindowPos(Handle, IntPtr.Zero, r.X, r.Y, r.Width, r.Height, 0x0014u | 0x0300u);
    }

    /// <summary>
    /// Scene coordinates in pixels. The scene is always laid out at W x H and only scaled when
    /// fullscreen, so every hit rectangle is in these units and mouse points are mapped back
    /// through LayoutPoint before testing.
    /// </summary>
    const int W = 960, H = 540, TopH = 44, Side = 30, FadeY = 334;
    const int PanelW = 480, Inset = 20, TabY = 56, TabH = 26;
    const int ListY = 100, RowH = 36, InfoY = 476, AnimMs = 200;

    /// <summary>
    /// Each array runs parallel to the Names of its row: Settings() writes
    /// Heights[resolution.Index], Samples[msaa.Index], Sharpens[sharpen.Index] and
    /// Dumps[textureDump.Index], so reordering one side without the other saves the wrong value.
    /// </summary>
    static readonly int[] Heights = { 480, 720, 1080, 1440, 2160 };
    static readonly int[] Samples = { 1, 2, 4, 8, 16, 32 };
    static readonly string[] Screens = { "4:3", "16:9", "16:10", "21:9", "32:9" };
    static readonly string[] Sharpens = { "off", "low", "medium", "high" };
    static readonly string[] Dumps = { "off", "png", "dds" };

    /// <summary>
    /// Flat x,y pairs in a 24-unit design box. DiscordLogo reads them as points for one chain of
    /// cubic Bezier segments, which GraphicsPath.AddBeziers takes as a start point followed by
    /// groups of three.
    /// </summary>
    static readonly float[] DiscordOutline =
    {
        20.32f,4.37f, 18.8f,3.66f, 17.15f,3.14f, 15.43f,2.85f, 15.2f,3.2f, 14.97f,3.7f, 14.74f,4.14f,
        12.9f,3.86f, 11.06f,3.86f, 9.25f,4.14f, 9.08f,3.75f, 8.84f,3.27f, 8.63f,2.89f, 6.9f,3.18f, 5.26f,3.7f,
        3.67f,4.4f, 0.53f,9.05f, -0.32f,13.58f, 0.1f,18.06f, 2.18f,19.62f, 4.17f,20.53f, 6.12f,21.14f,
        6.6f,20.5f, 7.05f,19.83f, 7.43f,19.12f, 6.78f,18.87f, 6.15f,18.57f, 5.55f,18.23f, 5.68f,18.1f, 5.82f,17.9f, 5.95f,17.7f,
        9.88f,19.5f, 14.13f,19.5f, 18.01f,17.7f, 18.13f,17.9f, 18.26f,18.1f, 18.45f,18.23f, 17.85f,18.57f,
        17.22f,18.87f, 16.58f,19.12f, 16.94f,19.82f, 17.35f,20.48f, 17.8f,21.12f, 19.76f,20.51f, 21.75f,19.6f,
        23.8f,18.09f, 24.3f,12.9f,22.96f, 8.4f,20.32f, 4.37f
    };

    /// <summary>
    /// The same Row objects are also placed in pages. Changing a row's Index through the menu is
    /// therefore what Settings() reads; no copy is kept.
    /// </summary>
    readonly Row resolution, msaa, smaa, sharpen, ao, screen, renderer;
    readonly Row vrr, frameRate, surround, voiceSetting, intro;
    readonly Row unlock, cpuCostumes, freeCamera, dedication, textureDump;
    readonly Row chooseGame, updateRow, checkAtStart;
    readonly Page[] pages;

    /// <summary>
    /// menu is the index of the current page. row indexes pages[menu].Rows. When inPage is false
    /// the cursor sits on the tab strip and row is ignored.
    /// </summary>
    int menu, row;
    // notice replaces the help text until the next key or click.
    string notice;

    /// <summary>
    /// These saved values have no row on any page. They are loaded in the constructor and passed
    /// back unchanged by Settings(), so saving from the launcher keeps them. gameSource is the only
    /// one the launcher changes, through UseDisc.
    /// </summary>
    string gameSource;
    string lifeBarColour;
    string lifeBarCustom;
    string hitVoiceVolume;
    string koReplay;
    string fightHud;
    string displayMode;
    bool hitVoices;

    // Set only when the saved screen shape is not on the menu; saving the
    // ultrawide choice unchanged must not erase it.
    readonly string savedShape;

    /// <summary>
    /// built reports whether Game.Runner exists and is rechecked after each build. task tells which
    /// job the build process is running: "build", "import" or "voices". build stays null while no
    /// job runs, and most actions test that first.
    /// </summary>
    bool built = File.Exists(Game.Runner);
    string task = "build";
    readonly List<string> buildLines = new List<string>();
    Process build;
    DateTime buildStart;
    readonly string buildLog = Game.Private("build.log");
    readonly Timer timer = new Timer { Interval = 500 };

    /// <summary>
    /// Stops a second disc detection from starting while one is running on the thread pool.
    /// </summary>
    bool detecting;
    readonly Timer padTimer = new Timer { Interval = 50 };
    /// <summary>
    /// padHeld is the button mask from the previous poll, so PadTick can tell new presses from held
    /// ones. padRepeat is the earliest time a held direction may repeat. It starts at MaxValue, so
    /// nothing repeats before a first press sets it.
    /// </summary>
    int padHeld;
    DateTime padRepeat = DateTime.MaxValue;
    Row importRow;
    /// <summary>
    /// Set to the ISO path when a soundtrack import should be followed by a voice import of the
    /// same disc. FinishBuild uses it once and clears it.
    /// </summary>
    string voicesNext;
    /// <summary>
    /// Version string reported by the last successful check, or null. It switches the Update row
    /// between check and install and changes the status texts.
    /// </summary>
    string pending;

    /// <summary>
    /// PadBits[i] is sent as PadKeys[i]. PadTick scans in this order and acts on only the first
    /// held bit each tick, so earlier entries win. Two bits both map to Escape. Keys.Play reaches
    /// PlayGame only from the pad, because OnKeyDown drops it.
    /// </summary>
    static readonly int[] PadBits = { 0x0001, 0x0002, 0x0004, 0x0008, 0x1000, 0x0010, 0x2000, 0x0020, 0x0100, 0x0200 };
    static readonly Keys[] PadKeys = { Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.Return, Keys.Play, Keys.Escape, Keys.Escape, Keys.Prior, Keys.Next };

    bool inPage = true;
    /// <summary>
    /// animMax is true while the running zoom is entering fullscreen. AnimTick uses it to decide
    /// whether to restore the window at the end.
    /// </summary>
    bool fullscreen, animMax;
    Rectangle restoreBounds;
    DateTime animStart;
    /// <summary>
    /// sceneScale is the factor OnPaint applies in fullscreen and while the zoom runs. animFrom and
    /// animTo are the ends of the current zoom.
    /// </summary>
    float animFrom = 1f, animTo = 1f, sceneScale = 1f;
    /// <summary>
    /// Hit rectangles in scene coordinates, recorded by each OnPaint. They stay null until the
    /// first paint, and the hit tests check for that.
    /// </summary>
    RectangleF[] tabs;
    RectangleF[] values, caps;
    RectangleF discord;
    /// <summary>
    /// The mouse-down point in client coordinates while the title bar is being dragged; null
    /// otherwise.
    /// </summary>
    Point? drag;

    /// <summary>
    /// updating is set while an update thread runs. installing marks that the run is an install;
    /// while it is set, builds, imports, play and closing are refused.
    /// </summary>
    bool updating, installing;
    /// <summary>
    /// Index of the caption button under the mouse, or -1 for none.
    /// </summary>
    int hoverCap = -1;
    readonly Timer animTimer = new Timer { Interval = 16 };

    /// <summary>
    /// background holds the artwork and fixed panels, drawn once in the constructor. animFrame is
    /// the still image shown stretched during a zoom.
    /// </summary>
    readonly Bitmap background = new Bitmap(W, H);
    readonly Bitmap animFrame = new Bitmap(W, H);
    readonly Font itemFont = new Font("Arial", 15, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
    readonly Font menuFont = new Font("Arial", 19, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
    readonly Font tabFont = new Font("Arial", 14, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
    readonly Font infoFont = new Font("Arial", 14, FontStyle.Italic, GraphicsUnit.Pixel);
    readonly Font smallFont = new Font("Arial", 12, FontStyle.Bold, GraphicsUnit.Pixel);
    readonly Font logoFont = new Font("Arial Black", 30, FontStyle.Italic, GraphicsUnit.Pixel);
    readonly Font bigFont = new Font("Arial Black", 54, FontStyle.Italic, GraphicsUnit.Pixel);
    readonly Font ultimateFont = new Font("Arial", 21, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
    readonly Font badgeFont = new Font("Verdana", 11, FontStyle.Bold, GraphicsUnit.Pixel);
    /// <summary>
    /// Generic typographic layout with trailing spaces measured. DrawDiscordBadge measures and
    /// draws the badge letters one by one with it, so the letter widths add up without extra
    /// padding.
    /// </summary>
    readonly StringFormat typographic = new StringFormat(StringFormat.GenericTypographic)
    { FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip };
    readonly StringFormat far = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
    readonly StringFormat near = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
    readonly StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
    /// <summary>
    /// Used for the help line: LineLimit drops a line that would only partly fit, and EllipsisWord
    /// cuts the text at a word with an ellipsis.
    /// </summary>
    readonly StringFormat wrap = new StringFormat { Trimming = StringTrimming.EllipsisWord, FormatFlags = StringFormatFlags.LineLimit };

    /// <summary>
    /// Gives the index of the largest height that is not above h. For 1200, three heights (480,
    /// 720, 1080) are not above it, so the index is 2 (1080p). For 4000 it is 4. For a height below
    /// 480 the count is 0 and Math.Max keeps the index at 0.
    /// </summary>
    static int Nearest(int h)
    {
        return Math.Max(0, Heights.Count(x => x <= h) - 1);
    }

    /// <summary>
    /// Builds a two-way row whose Index is 1 when the saved flag is true, with fallback as the
    /// index restored by Defaults.
    /// </summary>
    static Row Choice(string label, string info, string[] names, bool second, int fallback)
    {
        return new Row { Label = label, Info = info, Names = names, Index = second ? 1 : 0, Default = fallback };
    }

    /// <summary>
    /// disc is an optional ISO path. When it is given, the constructor ends by calling UseDisc,
    /// which starts a build straight away.
    /// </summary>
    public LauncherForm(string disc)
    {
        var settings = Game.LoadSettings();
        // The primary screen height serves twice: as the resolution when none is saved, and as the
        // Defaults choice through Nearest.
        int desktop = Screen.PrimaryScreen.Bounds.Height;

        resolution = new Row
        {
            Label = "Resolution", Info = "Sets the render resolution. 480p opens in a window",
            Names = Heights.Select(h => h + "p").ToArray(),
            Index = Nearest(Game.Int(settings, "height", desktop)), Default = Nearest(desktop)
        };
        // A stored sample count missing from Samples, such as 3, gives -1 and shows the highest
        // entry, 32x. 32 is also the value read when the key is absent.
        int msaaAt = Array.IndexOf(Samples, Game.Int(settings, "msaa", 32));
        msaa = new Row
        {
            Label = "MSAA", Info = "Smooths polygon edges; a count the GPU lacks falls back to its highest",
            Names = new[] { "Off", "2x", "4x", "8x", "16x", "32x" },
            Index = msaaAt < 0 ? Samples.Length - 1 : msaaAt, Default = Samples.Length - 1
        };
        // The saved smaa flag picks the row's index (true gives On), and its Defaults choice is
        // index 1, On.
        smaa = Choice("SMAA", "Smooths edges with SMAA Ultra after MSAA", new[] { "Off", "On" }, Game.Bool(settings, "smaa", true), 1);
        // An unknown sharpen string gives IndexOf -1, which Math.Max turns into Off.
        sharpen = new Row
        {
            Label = "Sharpening", Info = "Sharpens the picture with AMD FidelityFX CAS after anti-aliasing",
            Names = new[] { "Off", "Low", "Medium", "High" }, Default = 0,
            Index = Math.Max(0, Array.IndexOf(Sharpens, Game.Str(settings, "sharpen", "off")))
        };
        ao = new Row { Label = "Ambient Occlusion", Info = "Darkens creases and contact areas; off leaves the picture as the game drew it", Names = new[] { "Off", "On" }, Index = Game.Bool(settings, "ambientOcclusion", false) ? 1 : 0 };
        // A saved shape that is not in Screens is shown on index 3 and kept in savedShape.
        // Settings() writes Game.UltrawideShape() for index 3, and OnFormClosing puts savedShape
        // back if the row was left there.
        int shapeAt = Array.IndexOf(Screens, Game.ScreenShape(settings));
        screen = new Row
        {
            Label = "Screen", Info = "Widescreen widens the game's own camera; its 16:9 menus keep their shape",
            Names = Screens, Index = shapeAt >= 0 ? shapeAt : 3, Default = 1
        };
        savedShape = shapeAt >= 0 ? null : Game.ScreenShape(settings);
        // Two saved flags map onto three choices. With vulkan false the index is 0 whatever d3d12
        // holds. With vulkan true, d3d12 picks 2, else 1. Settings() splits the index back the
        // same way.
        renderer = new Row
        {
            Label = "Renderer", Info = "Vulkan and D3D 12 render through SDL_GPU; Vulkan can run smoother on some GPUs, such as AMD handhelds",
            Names = new[] { "D3D 11", "Vulkan", "D3D 12" }, Default = 0,
            Index = !Game.Bool(settings, "vulkan", false) ? 0 : Game.Bool(settings, "d3d12", false) ? 2 : 1
        };
        vrr = new Row { Label = "VRR", Info = "For G-SYNC and FreeSync displays; a fixed-refresh display tears", Names = new[] { "Off", "On" }, Index = Game.Bool(settings, "vrr", false) ? 1 : 0 };
        frameRate = new Row
        {
            Label = "Frame rate", Info = "Display adds generated frames at any multiple of 60 Hz from 120 Hz, other rates with VRR on D3D 11; about 8 to 15 ms more input delay; experimental",
            Names = new[] { "Original", "Display" }, Index = Game.Str(settings, "frameRate", "original") == "display" ? 1 : 0
        };
        surround = new Row { Label = "Output", Info = "5.1 plays the game's own surround mix", Names = new[] { "Stereo", "5.1" }, Index = Game.Bool(settings, "surround", false) ? 1 : 0 };
        intro = new Row { Label = "Intro Movies", Info = "Skip goes straight to the title screen at boot", Names = new[] { "Play", "Skip" }, Index = Game.Bool(settings, "skipIntro", false) ? 1 : 0 };

        // The index is inverted against the saved flag: index 0 means unlockAll is true. The
        // dedication row below is inverted the same way against dedicationCard.
        unlock = new Row
        {
            Label = "Unlocks", Info = "Earn offers only what the profile has earned; Everything is never saved to it",
            Names = new[] { "Everything", "Earn" }, Index = !Game.Bool(settings, "unlockAll", true) ? 1 : 0
        };
        freeCamera = new Row { Label = "Free Camera", Info = "In game, F1 or a right-stick click flies the camera", Names = new[] { "Off", "On" }, Index = Game.Bool(settings, "freeCamera", false) ? 1 : 0 };
        cpuCostumes = new Row
        {
            Label = "CPU Costumes", Info = "Random dresses CPU opponents in any unlocked costume; offline only",
            Names = new[] { "Default", "Random" },
            Index = Game.Bool(settings, "randomCpuCostumes", false) ? 1 : 0
        };
        dedication = new Row { Label = "Dedication", Info = "Shows a memorial card before the staff roll", Names = new[] { "Show", "Hide" }, Index = !Game.Bool(settings, "dedicationCard", true) ? 1 : 0 };
        textureDump = new Row
        {
            Label = "Texture Dump", Info = "Writes each texture once to textures/dumps for editing; can stutter while it writes",
            Names = new[] { "Off", "PNG", "DDS" }, Default = 0,
            Index = Math.Max(0, Array.IndexOf(Dumps, Game.Str(settings, "textureDump", "off")))
        };
        gameSource = Game.Str(settings, "game_source", null);

        lifeBarColour = Game.Str(settings, "lifeBarColour", "default");
        lifeBarCustom = Game.Str(settings, "lifeBarCustom", "FFFFFF");
        hitVoices = Game.Bool(settings, "hitVoices", true);
        hitVoiceVolume = Game.Str(settings, "hitVoiceVolume", "normal");
        // Two saved values become one four-step row. When hitVoices is false the row shows Off
        // whatever the volume says, and an unknown volume shows Normal. Settings() writes Off back
        // with the volume "normal", so a quiet or loud choice is not kept once the row is Off.
        voiceSetting = new Row { Label = "Hit Voices", Info = "Imported DOA4 hit grunts and KO voices; offline only", Names = new[] { "Off", "Quiet", "Normal", "Loud" }, Default = 2, Index = !hitVoices ? 0 : hitVoiceVolume == "quiet" ? 1 : hitVoiceVolume == "loud" ? 3 : 2 };
        koReplay = Game.Str(settings, "koReplay", "dynamic");
        // When no fightHud value is saved, the comboHud flag decides: true gives "both", false
        // gives "original".
        fightHud = Game.Str(settings, "fightHud", Game.Bool(settings, "comboHud", true) ? "both" : "original");
        displayMode = Game.Str(settings, "displayMode", "borderless");
        // Action rows have no Names. OnPaint draws a verb badge for them and Accept dispatches on
        // Action.
        chooseGame = new Row { Label = "Disc 2 ISO", Info = SourceName(), Action = "game" };
        updateRow = new Row { Label = "Update", Info = UpdateStatus(), Action = "update" };
        checkAtStart = new Row { Label = "Check At Start", Info = "Looks for a newer release when the launcher opens", Names = new[] { "Off", "On" }, Index = Game.Bool(settings, "checkUpdates", true) ? 1 : 0, Default = 1 };
        var buildRow = new Row { Label = "Build", Info = "Lifts and compiles the game from your ISO; takes about 10 minutes", Action = "build" };
        importRow = new Row { Label = "Import Disc", Info = "Choose or drop your Dead or Alive 3 or 4 ISO to add its music; DOA4 adds the hit voices too", Action = "import" };
        // The rows' positions are relied on elsewhere. On GAME, Start Game is row 0, Disc 2 ISO
        // row 1 and Build row 2, as UseDisc and PlayGame expect. Import DOA4 Voices is row 2 of
        // AUDIO and importRow is row 0 of JUKEBOX, where StartImport places the cursor. PageRows
        // adds a Defaults row to the end of each page it builds.
        pages = new[]
        {
            new Page { Name = "GAME", Info = BuildStatus(), Rows = new[] { new Row { Label = "Start Game", Info = "Saves these settings and starts the game", Action = "play" }, chooseGame, buildRow } },
            new Page { Name = "VIDEO", Info = "Sets resolution, anti-aliasing, sharpening, ambient occlusion, screen shape, renderer, VRR, frame rate and the intro movies", Rows = PageRows(resolution, msaa, smaa, sharpen, ao, screen, renderer, vrr, frameRate, intro) },
            new Page { Name = "AUDIO", Info = "Choose the output, import DOA4 hit voices from your ISO, or edit your clips", Rows = PageRows(surround, voiceSetting, new Row { Label = "Import DOA4 Voices", Info = "Choose your Dead or Alive 4 ISO; your existing clip selections are kept", Action = "voices" }, new Row { Label = "Edit Voices", Info = "Pick each fighter's hit and KO clips and tune how often they play", Action = "voice-editor" }) },
            new Page { Name = "GAMEPLAY", Info = "Chooses the unlocks, CPU costumes, free camera, dedication card and texture dumping", Rows = PageRows(
                unlock, cpuCostumes, freeCamera, dedication, textureDump) },
            new Page { Name = "JUKEBOX", Info = JukeboxStatus(), Rows = new[] { importRow, new Row { Label = "Edit Tracks", Info = "Opens the Jukebox Editor: hear, rename and assign every track", Action = "names" } } },
            new Page { Name = "UPDATE", Info = UpdateStatus(), Rows = PageRows(updateRow, checkAtStart) }
        };
        row = built ? 0 : 1; // With an unbuilt game the cursor waits on Disc 2 ISO
        Text = "Dead or Alive 2 Ultimate";
        // If the executable's icon cannot be read, the exception is caught and the form keeps its
        // default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        BackColor = Color.Black;
        // The client area equals the scene size, so windowed painting and hit testing need no
        // scaling.
        ClientSize = new Size(W, H);
        DoubleBuffered = true;
        AllowDrop = true;
        DrawBackground();
        timer.Tick += (sender, e) => BuildTick();
        padTimer.Tick += (sender, e) => PadTick();
        animTimer.Tick += (sender, e) => AnimTick();
        // Reading the buttons before the timer starts means buttons already held at launch do not
        // count as new presses. If the native gamepad library is missing, the timer never starts
        // and only keyboard and mouse work.
        try { padHeld = Pad.Buttons(); padTimer.Start(); } catch (DllNotFoundException) { }

        if (disc != null) UseDisc(disc);
    }

    /// <summary>
    /// Adds a Defaults row to the end of the given rows. Accept resets only the rows on the same
    /// page that have Names.
    /// </summary>
    static Row[] PageRows(params Row[] rows)
    {
        return rows.Concat(new[] { new Row { Label = "Defaults", Info = "Restores the defaults on this page", Action = "default" } }).ToArray();
    }

    /// <summary>
    /// Shows the file name only when Game.IsIso accepts gameSource. A null or other path shows the
    /// prompt instead.
    /// </summary>
    string SourceName()
    {
        return Game.IsIso(gameSource) ? "Disc: " + Path.GetFileName(gameSource) : "Choose or drop your Dead or Alive Ultimate Disc 2 ISO";
    }

    string BuildStatus()
    {
        return built ? "Built. Build again after an update" : "Not built yet: choose or drop your Disc 2 ISO";
    }

    /// <summary>
    /// A disc counts as imported when its id folder under Game.Jukebox() holds tracks.txt. With
    /// only the "doa4" folder, for example, the text lists DOA2U, DOA4.
    /// </summary>
    static string JukeboxStatus()
    {
        string[] imported = new[] { "doa3", "doa4" }.Where(id => File.Exists(Path.Combine(Game.Jukebox(), id, "tracks.txt"))).Select(id => id.ToUpperInvariant()).ToArray();
        return imported.Length > 0 ? "In the Jukebox: DOA2U, " + string.Join(", ", imported) + ". Import another disc to add it"
            : "The Jukebox plays DOA2U's music; import your own DOA3 or DOA4 disc to add its soundtrack";
    }

    string UpdateStatus()
    {
        if (!Updater.Available) return "Updates are for the release ZIP; this is a source checkout";
        return pending != null ? "Version " + pending + " is available. Choose Install" : "Choose Check to look for a newer release";
    }

    /// <summary>
    /// The handle exists by the time OnShown runs, so the quiet start-up check can post its result
    /// with BeginInvoke.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        if (Updater.Available && checkAtStart.Index == 1) Update(true);
    }

    /// <summary>
    /// A call made while an update runs is ignored. A visible request is refused during a build,
    /// but a quiet start-up check still runs. With a version pending the thread installs instead of
    /// checking. The thread is a background thread, so it does not keep the process alive after the
    /// form closes.
    /// </summary>
    void Update(bool quiet)
    {
        if (updating) return;
        if (build != null && !quiet) { notice = "Wait for the build to finish"; return; }
        if (!Updater.Available) { notice = UpdateStatus(); return; }

        bool install = pending != null;
        if (!quiet) notice = install ? "Downloading " + pending : "Checking for updates";
        updating = true;
        installing = install;
        new Thread(delegate()
        {
            string version = null, error = null;
            try { version = Updater.Run(install ? "install" : "check"); }
            catch (Exception ex) { error = ex.Message; }

            // BeginInvoke needs a window handle; without one, or when the window closes after the
            // check and BeginInvoke throws, the result is dropped. Quiet runs pass no error, so a
            // failed start-up check stays silent.
            try { if (IsHandleCreated) BeginInvoke(new Action(delegate { FinishUpdate(install, version, quiet ? null : error, quiet); })); }
            catch (InvalidOperationException) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Runs on the UI thread. On error, pending stays as it was. A check stores the version it got,
    /// and a finished install clears pending. Both status texts are refreshed from UpdateStatus.
    /// </summary>
    void FinishUpdate(bool installed, string version, string error, bool quiet)
    {
        updating = installing = false;
        if (error == null) pending = installed ? null : version;
        updateRow.Info = pages[UpdatePage].Info = UpdateStatus();

        // installing is already false here, so the Close below is not cancelled by OnFormClosing.
        // The new launcher is started first and this one then closes, which also saves the current
        // settings.
        if (error == null && installed && version != null)
        {
            MessageBox.Show("Updated to " + version + ". The launcher restarts; choose Build again to apply it to the game.", "Dead or Alive 2 Ultimate");
            Process.Start(Path.Combine(Game.Root, "Launcher.exe"));
            Close();
            return;
        }

        // An error is always shown (quiet runs pass none). A quiet success changes no notice, but
        // a pending version still shows in the title bar and on the UPDATE page.
        if (error != null) notice = error; else if (!quiet) notice = pending != null ? UpdateStatus() : "You have the latest version";
        Invalidate();
    }

    /// <summary>
    /// Builds a fresh dictionary from the rows and the pass-through fields on each call. Its keys
    /// must match those the constructor reads. widescreen is true for every shape except 4:3, and
    /// index 3 writes Game.UltrawideShape() rather than the menu text.
    /// </summary>
    public Dictionary<string, object> Settings()
    {
        return new Dictionary<string, object>
        {
            { "height", Heights[resolution.Index] }, { "msaa", Samples[msaa.Index] }, { "smaa", smaa.Index == 1 },
            { "sharpen", Sharpens[sharpen.Index] }, { "ambientOcclusion", ao.Index == 1 },
            { "widescreen", screen.Index != 0 }, { "screen", screen.Index == 3 ? Game.UltrawideShape() : Screens[screen.Index] },
            { "vulkan", renderer.Index != 0 }, { "d3d12", renderer.Index == 2 }, { "vrr", vrr.Index == 1 }, { "frameRate", frameRate.Index == 1 ? "display" : "original" }, { "skipIntro", intro.Index == 1 }, { "surround", surround.Index == 1 },
            { "unlockAll", unlock.Index == 0 }, { "freeCamera", freeCamera.Index == 1 },
            { "randomCpuCostumes", cpuCostumes.Index == 1 }, { "dedicationCard", dedication.Index == 0 }, { "textureDump", Dumps[textureDump.Index] },
            { "checkUpdates", checkAtStart.Index == 1 },
            { "game_source", gameSource }, { "lifeBarColour", lifeBarColour }, { "lifeBarCustom", lifeBarCustom }, { "hitVoices", voiceSetting.Index != 0 }, { "hitVoiceVolume", voiceSetting.Index == 1 ? "quiet" : voiceSetting.Index == 3 ? "loud" : "normal" }, { "koReplay", koReplay }, { "fightHud", fightHud }, { "displayMode", displayMode }
        };
    }

    static Color Rgb(int r, int g, int b, int a = 255) { return Color.FromArgb(a, r, g, b); }

    /// <summary>
    /// Text of the badge on action rows. update shows INSTALL once a version is pending. Any action
    /// not named here, such as game, import or voices, shows CHOOSE.
    /// </summary>
    string Verb(string action)
    {
        return action == "build" ? "BUILD" : action == "default" ? "RESET" : action == "play" ? "START" : action == "update" ? (pending != null ? "INSTALL" : "CHECK") : action == "names" || action == "voice-editor" ? "EDIT" : "CHOOSE";
    }

    /// <summary>
    /// Runs once from the constructor into the background bitmap. A png and then a jpg in the
    /// private folder take precedence over the embedded artwork, and a flat colour is used if none
    /// is found. The top bar, bottom fade and translucent left panel are then drawn over it, so
    /// OnPaint only has to copy the result.
    /// </summary>
    void DrawBackground()
    {
        string image = new[] { "launcher-background.png", "launcher-background.jpg" }
            .Select(Game.Private).FirstOrDefault(File.Exists);
        using (var g = Graphics.FromImage(background))
        using (var source = image != null ? File.OpenRead(image) : typeof(LauncherForm).Assembly.GetManifestResourceStream("launcher-background.jpg"))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            if (source != null)
                using (var art = Image.FromStream(source)) g.DrawImage(art, 0, 0, W, H);
            else g.Clear(Rgb(74, 60, 51));

            g.FillRectangle(new SolidBrush(Rgb(13, 10, 9)), 0, 0, W, TopH);
            // The brush rectangle reaches one pixel past the filled area at both ends, so every
            // filled row lies inside one span of the gradient. Alpha runs from 0 at FadeY to 230 a
            // quarter of the way down, and to opaque at the bottom.
            using (var fade = new LinearGradientBrush(new Rectangle(0, FadeY - 1, W, H - FadeY + 2), Color.Black, Color.Black, 90))
            {
                fade.InterpolationColors = new ColorBlend
                {
                    Colors = new[] { Rgb(13, 10, 9, 0), Rgb(13, 10, 9, 230), Rgb(13, 10, 9, 255) },
                    Positions = new[] { 0f, 0.26f, 1f }
                };
                g.FillRectangle(fade, 0, FadeY, W, H - FadeY);
            }
            g.FillRectangle(new SolidBrush(Rgb(13, 10, 9, 200)), 0, TopH, PanelW, H - TopH);
        }
    }

    // Vertical chrome gradient for the logo text.
    static Brush Chrome(float y, float h)
    {
        // At an angle of 90 the gradient runs from y down over h. The 10-pixel width does not
        // matter for a vertical blend. Callers pass the top and height of the text rectangle, so
        // the bands line up with the letters.
        return new LinearGradientBrush(new RectangleF(0, y, 10, h), Color.White, Color.Gray, 90)
        {
            InterpolationColors = new ColorBlend
            {
                Colors = new[] { Rgb(251, 251, 249), Rgb(212, 215, 216), Rgb(138, 143, 146), Rgb(201, 204, 204), Rgb(240, 240, 238) },
                Positions = new[] { 0f, 0.38f, 0.52f, 0.7f, 1f }
            }
        };
    }

    /// <summary>
    /// Draws a dark copy moved d pixels right and down first, then the text itself on top.
    /// </summary>
    static void Shadowed(Graphics g, string text, Font font, Brush brush, RectangleF rect, StringFormat format, int d)
    {
        g.DrawString(text, font, new SolidBrush(Rgb(30, 22, 18, 220)), new RectangleF(rect.X + d, rect.Y + d, rect.Width, rect.Height), format);
        g.DrawString(text, font, brush, rect, format);
    }

    /// <summary>
    /// Draws a triangle with its tip 7 pixels along (dx, dy) and its base 10 pixels wide across
    /// that direction. For dx = -1, dy = 0 the tip is at (x - 7, y) and the base runs from (x, y -
    /// 5) to (x, y + 5): an arrow pointing left.
    /// </summary>
    static void Arrow(Graphics g, float x, float y, int dx, int dy, Color color)
    {
        g.FillPolygon(new SolidBrush(color), new[] { new PointF(x + 7 * dx, y + 7 * dy), new PointF(x - 5 * dy, y - 5 * dx), new PointF(x + 5 * dy, y + 5 * dx) });
    }

    /// <summary>
    /// Joins two half circles of diameter h at the ends, and CloseFigure adds the straight top and
    /// bottom edges. When w equals h the result is a circle.
    /// </summary>
    static GraphicsPath Pill(float x, float y, float w, float h)
    {
        var path = new GraphicsPath();
        path.AddArc(x, y, h, h, 90, 180);
        path.AddArc(x + w - h, y, h, h, 270, 180);
        path.CloseFigure();
        return path;
    }

    // The glyph outline and its two eyes share one alternate-fill path,
    // so the eyes show as holes.
    static GraphicsPath DiscordLogo(float x, float y, float size)
    {
        // Turns the flat pairs into points. Scaling by size/24 then makes size the logo's height
        // in pixels.
        PointF[] p = new PointF[DiscordOutline.Length / 2];
        for (int i = 0; i < p.Length; i++) p[i] = new PointF(DiscordOutline[2 * i], DiscordOutline[2 * i + 1]);

        GraphicsPath path = new GraphicsPath(FillMode.Alternate);
        path.AddBeziers(p);
        path.CloseFigure();
        path.AddEllipse(5.86f, 10.49f, 4.32f, 4.84f);
        path.AddEllipse(13.83f, 10.49f, 4.32f, 4.84f);
        path.Transform(new Matrix(size / 24, 0, 0, size / 24, x, y));
        return path;
    }

    /// <summary>
    /// Each letter is measured alone and given 1.2 pixels of tracking, then drawn one at a time at
    /// the running x. The badge width is 10 pixels of padding, a 16-pixel logo and a 7-pixel gap
    /// (33 in all), plus the letter widths without the last letter's tracking, plus 10 pixels of
    /// right padding. The right edge is fixed at right. The returned rectangle is stored for the
    /// hand cursor and for click testing.
    /// </summary>
    RectangleF DrawDiscordBadge(Graphics g, float right, float cy)
    {
        float[] widths = "DISCORD".Select(c => g.MeasureString(c.ToString(), badgeFont, PointF.Empty, typographic).Width + 1.2f).ToArray();
        RectangleF badge = new RectangleF(right - (33 + widths.Sum() - 1.2f + 10), cy - 14, 0, 28);
        badge.Width = right - badge.X;

        g.FillRectangle(new SolidBrush(Rgb(88, 101, 242)), badge);
        g.FillPath(Brushes.White, DiscordLogo(badge.X + 10, cy - 8, 16));
        float x = badge.X + 10 + 16 + 7;
        float textY = cy - badgeFont.GetHeight(g) / 2;
        for (int i = 0; i < widths.Length; i++)
        {
            g.DrawString("DISCORD"[i].ToString(), badgeFont, Brushes.White, x, textY, typographic);
            x += widths[i];
        }
        return badge;
    }

    void OpenDiscord()
    {
        // Process.Start on a URL goes through the shell. When no handler opens it, the
        // Win32Exception becomes a notice that shows the address.
        try { Process.Start(DiscordUrl); } catch (Win32Exception) { notice = "No browser opened; visit " + DiscordUrl; }
    }

    /// <summary>
    /// Also called from StartZoom with a bitmap's Graphics, so it draws only through e.Graphics.
    /// Each call re-records the tabs, caps, values and discord rectangles, which the mouse handlers
    /// test against.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;

        // Mid-animation only the staging frame is shown, stretched to the
        // current scale.
        if (animTimer.Enabled)
        {
            g.DrawImage(animFrame,
                (ClientSize.Width - W * sceneScale) / 2, (ClientSize.Height - H * sceneScale) / 2,
                W * sceneScale, H * sceneScale);
            return;
        }

        // Centres and scales the scene so all drawing below stays in scene coordinates.
        // LayoutPoint applies the inverse to mouse points.
        if (fullscreen)
        {
            g.TranslateTransform((ClientSize.Width - W * sceneScale) / 2, (ClientSize.Height - H * sceneScale) / 2);
            g.ScaleTransform(sceneScale, sceneScale);
        }
        g.DrawImage(background, 0, 0);

        Color orange = Rgb(241, 197, 143), ink = Rgb(42, 29, 21), grey = Rgb(191, 178, 165);
        // With an update pending the title gives way so the status line fits.
        g.DrawString((pending != null ? "" : "DEAD OR ALIVE 2 ULTIMATE  ·  ") + (built ? "READY TO PLAY" : "NOT BUILT YET") + (pending != null ? "  ·  UPDATE AVAILABLE" : ""), smallFont, new SolidBrush(grey), new RectangleF(Side, 0, 500, TopH), near);

        // The buttons are placed right to left: index 2 (close) ends at W - Side, then 1
        // (fullscreen) and 0 (minimize), with 6-pixel gaps. With W = 960 and Side = 30 their left
        // edges are 908, 880 and 852, and rightEdge ends at 852 for the badge.
        caps = new RectangleF[3];
        float rightEdge = W - Side;
        for (int i = 2; i >= 0; i--)
        {
            rightEdge -= 22;
            // A 6 px gap separates the caption buttons.
            if (i < 2) rightEdge -= 6;
            caps[i] = new RectangleF(rightEdge, 12, 22, 20);
            g.FillPath(new SolidBrush(hoverCap == i ? orange : Rgb(242, 227, 207)), Pill(rightEdge, 12, 22, 20));
            Pen pen = new Pen(ink, 2) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            float cx = rightEdge + 11, cy = 22;
            // Index 0 draws a low bar, index 2 a cross, and the fullscreen button four corner
            // brackets.
            if (i == 0) g.DrawLine(pen, cx - 4, cy + 4, cx + 4, cy + 4);
            else if (i == 2) { g.DrawLine(pen, cx - 4, cy - 3, cx + 4, cy + 3); g.DrawLine(pen, cx - 4, cy + 3, cx + 4, cy - 3); }
            else { g.DrawLines(pen, new[] { new PointF(cx - 5, cy - 2), new PointF(cx - 5, cy - 5), new PointF(cx - 2, cy - 5) }); g.DrawLines(pen, new[] { new PointF(cx + 2, cy - 5), new PointF(cx + 5, cy - 5), new PointF(cx + 5, cy - 2) }); g.DrawLines(pen, new[] { new PointF(cx - 5, cy + 2), new PointF(cx - 5, cy + 5), new PointF(cx - 2, cy + 5) }); g.DrawLines(pen, new[] { new PointF(cx + 2, cy + 5), new PointF(cx + 5, cy + 5), new PointF(cx + 5, cy + 2) }); }
        }

        // The badge ends 12 pixels left of the caption buttons, and the control hints are laid out
        // right to left from 16 pixels left of the badge.
        discord = DrawDiscordBadge(g, rightEdge - 12, 22);
        float x = discord.X - 16;
        foreach (var item in new[] { new[] { "B", "BACK" }, new[] { "A", "SELECT" }, new[] { "", "CHANGE" }, new[] { "LB/RB", "PAGE" } })
        {
            float width = g.MeasureString(item[1], smallFont).Width;
            x -= width;
            g.DrawString(item[1], smallFont, new SolidBrush(grey), new RectangleF(x, 0, width + 4, TopH), near);
            // An empty key name draws a left and right arrow pair in a 26-pixel pill. A longer
            // name gets its measured width plus 8, and a single letter gets 20.
            float cw = item[0] == "" ? 26 : item[0].Length > 1 ? g.MeasureString(item[0], smallFont).Width + 8 : 20;
            x -= cw + 6;
            g.FillPath(new SolidBrush(Rgb(242, 227, 207)), Pill(x, 12, cw, 20));
            if (item[0] == "") { Arrow(g, x + 11, 22, -1, 0, ink); Arrow(g, x + 15, 22, 1, 0, ink); }
            else g.DrawString(item[0], smallFont, new SolidBrush(ink), new RectangleF(x, 12, cw, 20), center);
            x -= 16;
        }

        // The large digit is right-aligned at right. The title line's right edge is pulled left by
        // the digit's width, less 4 pixels of overlap, so the two meet.
        float right = W - Side - 14, twoW = g.MeasureString("2", bigFont).Width;
        Shadowed(g, "2", bigFont, Chrome(60, 72), new RectangleF(0, 60, right, 74), far, 3);
        Shadowed(g, "DEAD OR ALIVE", logoFont, Chrome(78, 44), new RectangleF(0, 78, right - twoW + 4, 46), far, 3);
        Shadowed(g, "ULTIMATE", ultimateFont, Chrome(124, 30), new RectangleF(0, 124, right - 4, 30), far, 2);

        Pen rule = new Pen(Rgb(255, 255, 255, 36));
        tabs = new RectangleF[pages.Length];
        Font tabUse = tabFont;
        float[] widths = new float[pages.Length];
        float used;
        const float available = PanelW - Inset * 2, gap = 12;
        // Tries the tab names at 14 pixels and shrinks the font by one pixel until all names plus
        // 12-pixel gaps fit in 440 pixels. Traced: it measures at 14, 13, 12, 11 and 10, and stops
        // at 10 even if the names still do not fit. Each temporary font is disposed before the
        // next one is made; tabFont itself is kept.
        for (int size = 14; ; size--)
        {
            used = 0;
            for (int i = 0; i < pages.Length; i++) used += widths[i] = g.MeasureString(pages[i].Name, tabUse).Width;
            if (used + gap * (pages.Length - 1) <= available || size <= 10) break;
            if (tabUse != tabFont) tabUse.Dispose();
            tabUse = new Font("Arial", size - 1, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
        }

        // Whatever space is left is shared between the tabs, so the first tab starts at Inset and
        // the last ends at PanelW - Inset.
        float spare = pages.Length > 1 ? (available - used) / (pages.Length - 1) : 0;
        float tx = Inset;
        for (int i = 0; i < pages.Length; i++)
        {
            float w = widths[i];
            tabs[i] = new RectangleF(tx, TabY, w, TabH);
            // The highlight box appears only while the cursor is on the tab strip. The gradient
            // underline marks the current page in both states.
            if (i == menu && !inPage) g.FillRectangle(new SolidBrush(Rgb(232, 191, 138, 70)), tx - 6, TabY, w + 12, TabH + 3);
            g.DrawString(pages[i].Name, tabUse, new SolidBrush(i == menu ? (inPage ? Rgb(255, 243, 228) : Color.White) : Rgb(169, 156, 144)), tabs[i], near);
            if (i == menu)
                g.FillRectangle(new LinearGradientBrush(new RectangleF(tx - 1, 0, w + 2, 1), Rgb(247, 220, 181), Rgb(201, 138, 85), 0f), tx, TabY + TabH, w, 3);
            tx += w + spare;
        }
        if (tabUse != tabFont) tabUse.Dispose();
        g.DrawLine(rule, Inset, TabY + TabH + 9, PanelW - Inset, TabY + TabH + 9);

        var page = pages[menu];
        Row[] rows = page.Rows;

        // One entry per row. Action rows leave an empty rectangle, so clicking them never steps a
        // value.
        values = new RectangleF[rows.Length];
        for (int i = 0; i < rows.Length; i++)
        {
            Row r = rows[i];
            float y = ListY + i * RowH, textY = y + RowH / 2;
            bool selected = inPage && i == row;
            if (selected) g.FillRectangle(new SolidBrush(Rgb(232, 191, 138, 45)), Inset, y, PanelW - Inset * 2, RowH);
            g.DrawString(r.Label.ToUpperInvariant(), itemFont, new SolidBrush(selected ? Color.White : Rgb(198, 182, 166)), new RectangleF(Side + 2, y, PanelW - Side * 2 - 4, RowH), near);
            if (r.Names == null)
            {
                string verb = Verb(r.Action);
                float w = g.MeasureString(verb, smallFont).Width + 18;
                RectangleF badge = new RectangleF(PanelW - Side - 2 - w, textY - 11, w, 22);
                g.FillPath(new SolidBrush(selected ? orange : Rgb(241, 197, 143, 40)), Pill(badge.X, badge.Y, badge.Width, badge.Height));
                g.DrawString(verb, smallFont, new SolidBrush(selected ? ink : orange), badge, center);
            }
            else
            {
                // An arrow is drawn only on a side the index can still move to.
                string value = r.Names[r.Index].ToUpperInvariant();
                float valueRight = PanelW - Side - 15, w = g.MeasureString(value, menuFont).Width;
                float left = valueRight - w;
                Color triangle = selected ? orange : Rgb(241, 197, 143, 130);
                if (r.Index > 0) Arrow(g, left - 6, textY, -1, 0, triangle);
                if (r.Index < r.Names.Length - 1) Arrow(g, valueRight + 6, textY, 1, 0, triangle);
                g.DrawString(value, menuFont, new SolidBrush(selected ? Color.White : Rgb(232, 222, 212)), new RectangleF(left, y, valueRight - left, RowH), near);
                // Clicking the left or right half of the value steps it down or up.
                values[i] = new RectangleF(left - 17, y, PanelW - Side - 2 - left + 17, RowH);
            }
        }

        // A notice takes precedence. Otherwise the help line shows the selected row's Info inside
        // a page, or the page's Info while on the tab strip.
        string info = notice ?? (inPage ? rows[row].Info : page.Info);
        g.DrawLine(rule, Inset, InfoY - 10, PanelW - Inset, InfoY - 10);
        g.DrawString(info, infoFont, new SolidBrush(Rgb(216, 202, 188)), new RectangleF(Inset, InfoY, PanelW - Inset * 2, 2 * infoFont.GetHeight(g) + 2), wrap);
    }

    /// <summary>
    /// Returns quietly if a job is already running. Settings are saved before the process starts.
    /// The ISO path is quoted so spaces survive, and each output line is added under the same lock
    /// that BuildTick and FinishBuild read with.
    /// </summary>
    void StartBuild()
    {
        if (build != null) return;
        if (installing) { notice = "Wait for the update to finish"; return; }
        if (!Game.IsIso(gameSource)) { notice = "Choose your Disc 2 ISO first"; return; }
        if (Game.Python == null)
        {
            MessageBox.Show("Install Python 3.12 or newer from https://www.python.org/downloads/windows/ and tick Add python.exe to PATH.", "Dead or Alive 2 Ultimate");
            return;
        }

        Game.SaveSettings(Settings());
        lock (buildLines) buildLines.Clear();
        buildStart = DateTime.Now;
        build = Game.StartPython("tools\\build_game.py", "\"" + gameSource + "\"", delegate (string line) { lock (buildLines) buildLines.Add(line); });
        task = "build";
        notice = "Starting the build";
        timer.Start();
    }

    /// <summary>
    /// Works in two passes. Without a game id it starts detection and calls itself again with the
    /// result. Any id other than "doa3" or "doa4", including "unknown", ends with a notice. "doa4"
    /// asks for a voice import after the soundtrack.
    /// </summary>
    void ImportDisc(string iso, string game = null)
    {
        if (game == null)
        {
            DetectDiscAsync(iso, delegate (string result) { ImportDisc(iso, result); });
            return;
        }
        if (game != "doa3" && game != "doa4") { notice = "Choose a Dead or Alive 3 or 4 disc to import."; return; }
        StartImport(iso, false, game == "doa4");
    }

    /// <summary>
    /// Shares the build field and its timer with StartBuild, so only one child process runs at a
    /// time. Only the soundtrack pass sets voicesNext. The cursor moves to the row that starts this
    /// kind of import, so the progress notice appears in context.
    /// </summary>
    void StartImport(string iso, bool voices = false, bool thenVoices = false)
    {
        if (build != null) { notice = "Wait for the " + (task != "build" ? "import" : "build") + " to finish"; return; }
        if (installing) { notice = "Wait for the update to finish"; return; }
        if (Game.Python == null)
        {
            MessageBox.Show("Install Python 3.12 or newer from https://www.python.org/downloads/windows/ and tick Add python.exe to PATH.", "Dead or Alive 2 Ultimate");
            return;
        }

        if (!voices) voicesNext = thenVoices ? iso : null;
        lock (buildLines) buildLines.Clear();
        buildStart = DateTime.Now;
        build = Game.StartPython(voices ? "tools\\import_doa4_voices.py" : "tools\\import_soundtrack.py", "\"" + iso + "\"", delegate (string line) { lock (buildLines) buildLines.Add(line); });
        task = voices ? "voices" : "import";
        menu = voices ? AudioPage : JukeboxPage; inPage = true; row = voices ? 2 : 0;
        notice = voices ? "Importing DOA4 hit voices" : "Importing the soundtrack";
        timer.Start();
    }

    /// <summary>
    /// Runs on a thread pool thread and takes the last output line of the script's detect mode as
    /// the game id. A missing Python, a run longer than 60 s (killed), a non-zero exit or no output
    /// all give "unknown".
    /// </summary>
    static string DetectDisc(string iso)
    {
        if (Game.Python == null) return "unknown";
        var lines = new List<string>();
        using (var process = Game.StartPython("tools\\import_soundtrack.py", "--detect \"" + iso + "\"", delegate (string line) { lock (lines) lines.Add(line); }))
        {
            if (!process.WaitForExit(60000)) { try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { } return "unknown"; }
            // With redirected asynchronous output, WaitForExit without a timeout also waits for
            // the output handlers to finish, so the last line is in lines before it is read.
            process.WaitForExit();
            if (process.ExitCode != 0) return "unknown";
        }
        lock (lines) return lines.LastOrDefault() ?? "unknown";
    }

    /// <summary>
    /// Refuses while detection, a job or an install is running. complete runs on the UI thread. It
    /// is skipped if a build or install started during detection, while detecting is cleared in
    /// either case. Exceptions from DetectDisc count as "unknown".
    /// </summary>
    void DetectDiscAsync(string path, Action<string> complete)
    {
        if (detecting || build != null || installing)
        {
            notice = "Wait for the current task to finish";
            Invalidate();
            return;
        }
        detecting = true;
        notice = "Checking the disc...";
        Invalidate();
        ThreadPool.QueueUserWorkItem(delegate (object ignored)
        {
            string game = "unknown";
            try { game = DetectDisc(path); }
            catch (Exception) { }
            // Once the form is gone, BeginInvoke has no window to post to. The result is dropped
            // here, and an InvalidOperationException from a late close is caught below.
            if (IsDisposed || Disposing) return;
            try
            {
                BeginInvoke(new Action(delegate
                {
                    detecting = false;
                    if (build == null && !installing) complete(game);
                    Invalidate();
                }));
            }
            catch (InvalidOperationException) { }
        });
    }

    /// <summary>
    /// Called every 500 ms while a job runs. Two minutes five seconds with the last line "Copying"
    /// shows "Building 02:05  ·  Copying". After the process exits, the timer stops and FinishBuild
    /// runs once.
    /// </summary>
    void BuildTick()
    {
        string last = null;
        lock (buildLines) last = buildLines.LastOrDefault();
        notice = (task != "build" ? "Importing " : "Building ") + (DateTime.Now - buildStart).ToString(@"mm\:ss") + (last != null ? "  ·  " + last.Trim() : "");
        if (build.HasExited) { timer.Stop(); FinishBuild(); }
        Invalidate();
    }

    /// <summary>
    /// Collects the exit code, frees the process and sets build back to null before anything else,
    /// so the chained import below can start.
    /// </summary>
    void FinishBuild()
    {
        build.WaitForExit();
        int code = build.ExitCode;
        build.Dispose(); build = null;
        string[] lines;
        lock (buildLines) lines = buildLines.ToArray();
        if (task != "build")
        {
            // task returns to "build" here, so later progress text and the close prompt use build
            // wording until another import sets it.
            bool voices = task == "voices"; task = "build";
            string log = Game.Private(voices ? "voice-import.log" : "import.log");
            try { File.WriteAllLines(log, lines); }
            catch (IOException) { }
            pages[JukeboxPage].Info = JukeboxStatus();
            // After a successful soundtrack pass with a voice import queued, the voice import
            // starts from the same ISO and this method returns. The next FinishBuild then reports
            // on both.
            if (code == 0 && !voices && voicesNext != null) { string next = voicesNext; voicesNext = null; StartImport(next, true); return; }
            voicesNext = null;
            // A successful voice import with Hit Voices Off switches the row to its default,
            // Normal, and saves it. Save errors are ignored.
            if (code == 0 && voices && voiceSetting.Index == 0)
            {
                voiceSetting.Index = voiceSetting.Default;
                try { Game.SaveSettings(Settings()); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            if (code == 0)
            {
                notice = voices ? "Voices imported. Choose Edit Voices to customize your clips" : "Imported. Open JUKEBOX in the game's main menu";
            }
            else
            {
                notice = voices ? "Voice import failed; see private\\voice-import.log" : "Import failed; see private\\import.log";
                // Shows the last eight output lines and points to the full log through
                // Game.RedactPrivate.
                MessageBox.Show("The import failed:\n\n" + string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 8))) + "\n\nFull output: " + Game.RedactPrivate(log), "Dead or Alive 2 Ultimate");
            }
        }
        else
        {
            try { File.WriteAllLines(buildLog, lines); }
            catch (IOException) { }
            // built follows the runner file, not the exit code. After a success the cursor moves
            // to Start Game.
            built = File.Exists(Game.Runner);
            pages[GamePage].Info = BuildStatus();
            if (code == 0)
            {
                notice = "Build complete. Choose Start Game to play";
                menu = GamePage; inPage = true; row = 0;
            }
            else
            {
                notice = "Build failed; see private\\build.log";
                MessageBox.Show("The build failed:\n\n" + string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 8))) + "\n\nFull output: " + Game.RedactPrivate(buildLog), "Dead or Alive 2 Ultimate");
            }
        }
    }

    /// <summary>
    /// Every close path runs this, including PlayGame and the restart after an install, so settings
    /// are saved each time. A running install cancels the close. A running job needs a Yes answer,
    /// and taskkill with /T /F then ends its whole process tree.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        if (installing) { notice = "Wait for the update to finish"; e.Cancel = true; Invalidate(); return; }
        if (build != null && !build.HasExited)
        {
            if (MessageBox.Show(task == "build" ? "Stop the build?" : "Stop the import?", "Dead or Alive 2 Ultimate", MessageBoxButtons.YesNo) != DialogResult.Yes) { e.Cancel = true; return; }
            timer.Stop();
            using (var kill = Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + build.Id) { UseShellExecute = false, CreateNoWindow = true }))
                kill.WaitForExit();
        }

        // Closing with the ultrawide option focused must not convert it into
        // a 21:9 preference at exit; a genuine off-menu shape survives.
        var saved = Settings();
        if (screen.Index == 3 && savedShape != null) saved["screen"] = savedShape;
        try { Game.SaveSettings(saved); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Limits value to the range 0 to max, with no wrapping.
    /// </summary>
    static int Clamp(int value, int max) { return Math.Min(Math.Max(value, 0), max); }

    Row[] Rows { get { return pages[menu].Rows; } }

    /// <summary>
    /// Page changes stop at the first and last pages. row resets only when the page really changes,
    /// and inPage is left as it was.
    /// </summary>
    void SwitchPage(int delta)
    {
        int target = Clamp(menu + delta, pages.Length - 1);
        if (target != menu) { menu = target; row = 0; }
    }

    /// <summary>
    /// Does nothing on the tab strip or on action rows. Values stop at their ends without wrapping.
    /// </summary>
    void ChangeValue(int delta)
    {
        if (!inPage) return;
        Row r = Rows[row];
        if (r.Names != null) r.Index = Clamp(r.Index + delta, r.Names.Length - 1);
    }

    /// <summary>
    /// The guards run in order: install, then job, then build state. When the game is not built,
    /// the cursor goes to Build if an ISO is chosen, otherwise to Disc 2 ISO. Otherwise Tag is set
    /// to "play" and the form closes.
    /// </summary>
    void PlayGame()
    {
        if (installing) { notice = "Wait for the update to finish"; return; }
        if (build != null) { notice = "Wait for the build to finish"; return; }
        if (!built) { menu = GamePage; inPage = true; row = Game.IsIso(gameSource) ? 2 : 1; notice = "Build the game first"; return; }
        Tag = "play"; Close();
    }

    /// <summary>
    /// On the tab strip, Accept enters the page at row 0. Inside a page it dispatches on the
    /// selected row's Action. The dialog branches hand the chosen path to the same methods that
    /// drag and drop uses.
    /// </summary>
    void Accept()
    {
        var page = pages[menu];
        if (!inPage) { inPage = true; row = 0; }
        else
        {
            Row selected = page.Rows[row];
            if (selected.Action == "default") { foreach (Row r in page.Rows) if (r.Names != null) r.Index = r.Default; }
            else if (selected.Action == "play") PlayGame();
            else if (selected.Action == "game")
            {
                if (build != null) { notice = "Wait for the " + (task != "build" ? "import" : "build") + " to finish"; return; }
                using (var dialog = new OpenFileDialog { Title = "Dead or Alive Ultimate Disc 2 ISO", Filter = "Xbox ISO|*.iso;*.xiso|All files|*.*" })
                { if (dialog.ShowDialog() == DialogResult.OK) UseDisc(dialog.FileName); }
            }
            else if (selected.Action == "build") StartBuild();
            else if (selected.Action == "import")
            {
                using (var dialog = new OpenFileDialog { Title = "Dead or Alive 3 or Dead or Alive 4 ISO", Filter = "Xbox or Xbox 360 ISO|*.iso;*.xiso|All files|*.*" })
                { if (dialog.ShowDialog() == DialogResult.OK) ImportDisc(dialog.FileName); }
            }
            else if (selected.Action == "voices")
            {
                using (var dialog = new OpenFileDialog { Title = "Import voices from your Dead or Alive 4 ISO", Filter = "Xbox 360 ISO|*.iso;*.xiso|All files|*.*" })
                { if (dialog.ShowDialog() == DialogResult.OK) StartImport(dialog.FileName, true); }
            }
            else if (selected.Action == "voice-editor")
            {
                if (build != null) { notice = "Wait for the current build or import to finish"; return; }

                string editor = Path.Combine(Game.Root, "VoiceEditor.exe");
                if (!File.Exists(editor)) { notice = "Build the game to get the Voice Editor"; return; }
                try { Process.Start(editor); }
                catch (Exception ex) { notice = "Could not open Voice Editor: " + ex.Message; }
            }
            else if (selected.Action == "update") Update(false);
            else if (selected.Action == "names")
            {
                string folder = Game.Jukebox(), editor = Path.Combine(Game.Root, "JukeboxEditor.exe");
                // The folder is created first, so the explorer fallback always has something to
                // open.
                Directory.CreateDirectory(folder);
                try
                {
                    if (File.Exists(editor)) Process.Start(editor);
                    else { Process.Start("explorer.exe", "\"" + folder + "\""); notice = "Build the game to get the Jukebox Editor; names.txt in each folder names its tracks"; }
                }
                catch (Exception) { notice = "Open " + folder + " to rename tracks"; }
            }
        }
        Invalidate();
    }

    /// <summary>
    /// Inside a page, Back returns to the tab strip. On the tab strip it closes the form, which
    /// runs OnFormClosing.
    /// </summary>
    void Back() { if (inPage) inPage = false; else Close(); }

    /// <summary>
    /// The notice is cleared only while no job runs, because BuildTick rewrites it during a job. Up
    /// from row 0 moves to the tabs and Down from the tabs enters row 0. The page keys switch pages
    /// even inside a page.
    /// </summary>
    void Press(Keys key)
    {
        if (build == null) notice = null;   // A stale result message must not stick around.
        switch (key)
        {
        case Keys.Left: case Keys.Right:
            if (inPage) ChangeValue(key == Keys.Left ? -1 : 1); else SwitchPage(key == Keys.Left ? -1 : 1);
            break;
        case Keys.Prior: case Keys.Q: SwitchPage(-1); break;
        case Keys.Next: case Keys.E: SwitchPage(1); break;
        case Keys.Up: if (inPage) { if (row == 0) inPage = false; else row--; } break;
        case Keys.Down: if (!inPage) { inPage = true; row = 0; } else row = Clamp(row + 1, Rows.Length - 1); break;
        case Keys.Return: Accept(); break;
        case Keys.Play: PlayGame(); break;
        case Keys.Back: case Keys.Escape: Back(); break;
        }
        Invalidate();
    }

    protected override bool ProcessDialogKey(Keys keyData) { return false; }   // Arrows move the menu, not form focus

    /// <summary>
    /// Keys.Play is filtered out, so only the pad mapping can trigger PlayGame through Press.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode != Keys.Play) Press(e.KeyCode);
    }

    /// <summary>
    /// Refused while a job runs. Otherwise it stores the path, refreshes the Disc 2 ISO text, puts
    /// the cursor on Build and starts the build at once.
    /// </summary>
    void UseDisc(string path)
    {
        if (build != null) { notice = "Wait for the build to finish"; return; }
        gameSource = path;
        chooseGame.Info = SourceName();
        menu = GamePage; inPage = true; row = 2;
        StartBuild();
    }

    /// <summary>
    /// Only the first dropped file is considered, and only when Game.IsIso accepts it.
    /// </summary>
    static string Dropped(DragEventArgs e)
    {
        string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
        return files != null && files.Length > 0 && Game.IsIso(files[0]) ? files[0] : null;
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        // Without a Copy effect the drop is refused, so OnDragDrop sees only ISO files.
        if (Dropped(e) != null) e.Effect = DragDropEffects.Copy;
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        string path = Dropped(e);
        if (path == null) return;
        // Detection decides what the drop means: "doa3" or "doa4" is imported, and anything else,
        // including "unknown", is used as the Disc 2 ISO and built. Activate brings the window
        // forward, because the drop comes from another window.
        DetectDiscAsync(path, delegate (string game)
        {
            if (game == "doa3" || game == "doa4") ImportDisc(path, game);
            else UseDisc(path);
        });
        Activate();
        Invalidate();
    }

    /// <summary>
    /// Each tick compares the current mask with the last one and sends at most one key. A new press
    /// fires at once and allows a repeat after 400 ms. Only bits up to 8, the four directions,
    /// repeat, every 120 ms after that, so holding Down fires at 0, about 400 ms and then about
    /// every 120 ms, rounded up to the 50 ms poll. padRepeat is shared by all buttons.
    /// </summary>
    void PadTick()
    {
        if (ActiveForm != this) return;                 // Don't steer another window's controls

        int held = Pad.Buttons(), mask = padHeld;
        DateTime now = DateTime.Now;
        padHeld = held;

        for (int i = 0; i < PadBits.Length; i++)
        {
            int bit = PadBits[i];
            if ((held & bit) == 0) continue;
            bool first = (mask & bit) == 0;
            if (!first && (bit > 8 || now < padRepeat)) continue;

            padRepeat = now.AddMilliseconds(first ? 400 : 120);
            Press(PadKeys[i]);
            return;
        }
    }

    void ToggleFullscreen()
    {
        // Ignored while a zoom runs. Entering fullscreen saves the bounds and covers the monitor
        // at once, while the scene zooms up from 1. Leaving it zooms down first, and AnimTick
        // restores the bounds at the end.
        if (animTimer.Enabled) return;
        if (!fullscreen)
        {
            fullscreen = true;
            restoreBounds = Bounds;
            Rectangle area = Screen.FromControl(this).Bounds;
            // The scene scales to fit the monitor, keeping its 16:9 shape.
            StartZoom(1f, Math.Min(area.Width / (float)W, area.Height / (float)H), true);
            MoveWindowNoCopy(area);
        }
        else StartZoom(sceneScale, 1f, false);
    }

    // Renders the current page once, unscaled, as the animation frame.
    void StartZoom(float from, float to, bool enter)
    {
        // fullscreen is cleared for the render, so OnPaint draws unscaled. The render must come
        // before animTimer.Start, because a running timer makes OnPaint draw animFrame instead.
        bool was = fullscreen;
        fullscreen = false;
        using (var g = Graphics.FromImage(animFrame))
            OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, W, H)));
        fullscreen = was;

        animFrom = from; animTo = to; animMax = enter;
        animStart = DateTime.Now;
        animTimer.Start();
    }

    void AnimTick()
    {
        // t is the fraction of the 200 ms that has passed. The scale follows smoothstep 3t^2 -
        // 2t^3: at t = 0.25 the factor is 0.156, so a zoom from 1 to 2 is at 1.156, and at t = 0.5
        // it is at 1.5. When time is up the scale snaps to animTo, and an exit also restores the
        // window.
        float t = (float)(DateTime.Now - animStart).TotalMilliseconds / AnimMs;
        if (t >= 1f)
        {
            animTimer.Stop();
            sceneScale = animTo;
            if (!animMax) { fullscreen = false; MoveWindowNoCopy(restoreBounds); }
        }
        else sceneScale = animFrom + (animTo - animFrom) * (t * t * (3 - 2 * t));
        Invalidate();
    }

    /// <summary>
    /// Inverts OnPaint's fullscreen transform. On a 2560x1440 client at scale 2.667 the offsets are
    /// 0, so (1280, 720) maps to (480, 270).
    /// </summary>
    PointF LayoutPoint(Point p)
    {
        if (!fullscreen) return p;
        return new PointF((p.X - (ClientSize.Width - W * sceneScale) / 2) / sceneScale,
            (p.Y - (ClientSize.Height - H * sceneScale) / 2) / sceneScale);
    }

    int HitCap(float x, float y)
    {
        if (caps == null) return -1;
        for (int i = 0; i < caps.Length; i++) if (caps[i].Contains(x, y)) return i;
        return -1;
    }

    void PressCap(int c)
    {
        if (c == 0 && animTimer.Enabled) return;
        if (c == 0) WindowState = FormWindowState.Minimized;
        else if (c == 1) ToggleFullscreen();
        else Close();
    }

    /// <summary>
    /// Tab rectangles come from the last paint. Integer coordinates are converted, since
    /// RectangleF.Contains takes floats.
    /// </summary>
    int HitTab(int x, int y)
    {
        if (tabs == null) return -1;
        for (int i = 0; i < tabs.Length; i++) if (tabs[i].Contains(x, y)) return i;
        return -1;
    }

    /// <summary>
    /// Works the row out from y instead of stored rectangles. For y = 150: (150 - 100) / 36 = 1.
    /// Points above ListY, outside the panel insets or below the last row give -1.
    /// </summary>
    int HitRow(int x, int y)
    {
        if (y < ListY || x < Inset || x >= PanelW - Inset) return -1;
        int index = (y - ListY) / RowH;
        return index < Rows.Length ? index : -1;
    }

    /// <summary>
    /// While dragging, the window moves by the distance from the grab point. Because that point is
    /// in client coordinates, it stays fixed as the window moves. Otherwise hovering a tab selects
    /// it on the tab strip and hovering a row selects it in the page, so the mouse moves the same
    /// cursor as the keys.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (drag != null && !fullscreen)
            Location = new Point(Left + e.X - drag.Value.X, Top + e.Y - drag.Value.Y);
        else
        {
            PointF point = LayoutPoint(e.Location);
            Cursor = discord.Contains(point) ? Cursors.Hand : Cursors.Default;
            int cap = HitCap(point.X, point.Y);
            if (cap != hoverCap) { hoverCap = cap; Invalidate(); }
            int tab = HitTab((int)point.X, (int)point.Y), item = HitRow((int)point.X, (int)point.Y);
            if (tab >= 0 && (inPage || tab != menu)) { menu = tab; inPage = false; Invalidate(); }
            if (item >= 0 && (!inPage || item != row)) { inPage = true; row = item; Invalidate(); }
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // A drag starts only when windowed, in the top bar, and not on the badge or a caption
        // button. Raw coordinates are correct here because the scene is unscaled when windowed.
        if (!fullscreen && e.Y < TopH && !discord.Contains(e.Location) && HitCap(e.X, e.Y) < 0) drag = e.Location;
    }
    protected override void OnMouseUp(MouseEventArgs e) { drag = null; }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hoverCap >= 0) { hoverCap = -1; Invalidate(); } }
    protected override void OnResize(EventArgs e) { base.OnResize(e); if (fullscreen) Invalidate(); }

    /// <summary>
    /// Checks run in order: caption buttons, badge, a right click anywhere (Back), tab, then row.
    /// Any button other than right reaches the tab and row checks. Clicking an action row runs it.
    /// On a value row, the half of the value rectangle that was clicked steps down or up: for a
    /// rectangle from 200 to 450 the middle is 325, so x = 300 steps down. Clicks elsewhere on the
    /// row only select it.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e)
    {
        if (build == null) notice = null;
        PointF point = LayoutPoint(e.Location);
        int x = (int)point.X, y = (int)point.Y, clickedTab = HitTab(x, y), clickedRow = HitRow(x, y);
        if (e.Button == MouseButtons.Left && HitCap(point.X, point.Y) >= 0) PressCap(HitCap(point.X, point.Y));
        else if (e.Button == MouseButtons.Left && discord.Contains(point)) { OpenDiscord(); Invalidate(); }
        else if (e.Button == MouseButtons.Right) { Back(); Invalidate(); }
        else if (clickedTab >= 0)
        {
            menu = clickedTab; inPage = false; Invalidate();
        }
        else if (clickedRow < 0) return;
        else
        {
            inPage = true; row = clickedRow;
            if (Rows[clickedRow].Action != null) { Accept(); Invalidate(); }
            else
            {
                RectangleF hit = values != null && clickedRow < values.Length ? values[clickedRow] : RectangleF.Empty;
                if (hit.Contains(x, y)) ChangeValue(x < hit.X + hit.Width / 2 ? -1 : 1);
                Invalidate();
            }
        }
    }
}
