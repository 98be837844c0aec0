using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// The Jukebox
//
// Names the tracks the game plays and picks which track each piece of the
// game's music plays: the game's own music plus the albums under jukebox.
//
// Each album is a folder under jukebox that holds
//   tracks.txt      what to import: one tab-separated line per file, the name in the fourth cell
//   names.txt       names for the album and its tracks
// jukebox\assignments.txt holds which track each piece of the game's music plays.
//
// The game's own bgm.afs is only read, never written.
class JukeboxEditor : Form
{
    const string Own = "The game's own music";
    readonly string root, jukebox, disc;

    readonly List<Album> albums = new List<Album>();
    readonly List<Track> music = new List<Track>();
    readonly HashSet<string> editedSlots = new HashSet<string>();
    readonly Dictionary<string, string> assigned = new Dictionary<string, string>();
    readonly ListBox albumList = new ListBox();
    readonly TextBox title = new TextBox();
    readonly DataGridView grid = new DataGridView();
    readonly DataGridView slots = new DataGridView();
    readonly Label status = new Label();
    readonly Button play = new Button(), stop = new Button(), save = new Button();
    SoundPlayer player;
    int playId;
    bool dirty, loading;

    /// <summary>
    /// One entry in a slot's drop-down, which shows it by its ToString. A null Track means the
    /// game's own music.
    /// </summary>
    class Choice
    {
        public readonly Album Album;
        public readonly Track Track;
        public Choice(Album album, Track track) { Album = album; Track = track; }
        public override string ToString() { return Track == null ? Own : TrackLabel(Album, Track); }
    }

    public JukeboxEditor()
    {
        root = AppDomain.CurrentDomain.BaseDirectory;
        // When Launcher.exe is not beside the program but a ../private folder exists, the parent
        // folder is taken as the root.
        if (!File.Exists(Path.Combine(root, "Launcher.exe")) &&
            Directory.Exists(Path.Combine(root, "..", "private")))
            root = Path.GetFullPath(Path.Combine(root, ".."));

        jukebox = Path.Combine(root, "jukebox");
        var moved = Path.Combine(root, "private", "jukebox");
        try
        {
            // A jukebox folder under private is moved up if there is none at the root. Any failure
            // is ignored and the editor goes on with jukebox as it is.
            if (!Directory.Exists(jukebox) && Directory.Exists(moved))
                Directory.Move(moved, jukebox);
        }
        catch (Exception) { }

        // The game's disc: the one to play, else the imported one.
        string[] candidates = {
            Path.Combine(root, "private", "play-disc"),
            Path.Combine(root, "private", "imported-disc", "disc"),
        };
        // The disc is null when neither folder holds DOA2\bgm.afs.
        disc = candidates.FirstOrDefault(d =>
            File.Exists(Path.Combine(d, "DOA2", "bgm.afs")));

        Text = "Jukebox Editor - Dead or Alive 2 Ultimate";
        Size = new Size(1000, 680);
        MinimumSize = new Size(760, 480);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        var tracks = new TabPage("Tracks");
        var choose = new TabPage("Assignments");
        tabs.TabPages.Add(tracks);
        tabs.TabPages.Add(choose);

        // The albums, one per tab.
        albumList.Dock = DockStyle.Left;
        albumList.Width = 300;
        albumList.IntegralHeight = false;
        albumList.FormattingEnabled = true;
        // The loading flag is set while the list is refilled or an item redrawn, so those
        // selection changes do not rebuild the grid.
        albumList.SelectedIndexChanged += delegate { if (!loading) ShowAlbum(); };

        // An album's name lies just above its tracks.
        var titleBox = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(6) };
        var titleLabel = new Label {
            Text = "Album name:", AutoSize = true, Dock = DockStyle.Left,
            Padding = new Padding(0, 4, 6, 0) };
        title.Dock = DockStyle.Fill;
        title.TextChanged += delegate {
            var album = albumList.SelectedItem as Album;
            // Text set while loading, or text equal to the title, marks nothing dirty.
            if (album == null || loading || album.Title == title.Text) return;
            album.Title = title.Text;
            dirty = true;
        };
        title.Leave += delegate {
            int i = albumList.SelectedIndex;
            if (i < 0) return;
            loading = true;
            // Assigning the item to itself makes the list run Format again, so a renamed album
            // shows its new title. The loading flag keeps ShowAlbum from rebuilding the grid while
            // the selection is set back.
            albumList.Items[i] = albumList.Items[i];
            albumList.SelectedIndex = i;
            loading = false;
        };
        titleBox.Controls.Add(title);
        titleBox.Controls.Add(titleLabel);

        SetUpGrid(grid);
        grid.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "#", Width = 44, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "Name (click to edit)", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        grid.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "Length", Width = 70, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "File", Width = 200, ReadOnly = true });
        grid.CellValueChanged += GridEdited;
        grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) {
            // Double-clicking a name cell edits it; a double-click on any other cell plays the
            // track.
            if (e.RowIndex >= 0 && e.ColumnIndex != 1) Play();
        };
        grid.KeyDown += delegate(object s, KeyEventArgs e) {
            // Space plays only outside an editor, where it would otherwise type a space.
            if (e.KeyCode == Keys.Space && !grid.IsCurrentCellInEditMode) { Play(); e.Handled = true; }
        };

        // Add the fill first, or it takes the whole area and hides the title box.
        var right = new Panel { Dock = DockStyle.Fill };
        right.Controls.Add(grid);
        right.Controls.Add(titleBox);
        tracks.Controls.Add(right);
        tracks.Controls.Add(new Splitter { Dock = DockStyle.Left });
        // The list goes in last so it docks at the far left, with the splitter beside it.
        tracks.Controls.Add(albumList);

        // The game's music: one assignment per row.
        SetUpGrid(slots);
        slots.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "The game's music", Width = 220, ReadOnly = true });
        // Pick from a drop-down, not a text box: the box's own flat border is
        // hidden flush to the grid's edge and reads as an empty box.
        var playsList = new DataGridViewComboBoxColumn {
            HeaderText = "Plays", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox };
        playsList.ValueType = typeof(Choice);
        slots.Columns.Add(playsList);
        slots.CellValueChanged += SlotEdited;
        slots.CellParsing += delegate(object s, DataGridViewCellParsingEventArgs e) {
            // The pick arrives as the text shown; with no ValueMember it becomes its Choice here.
            e.Value = ChoiceShown(e.Value);
            e.ParsingApplied = true;
        };
        slots.CurrentCellDirtyStateChanged += delegate {
            // A drop-down pick is committed at once, so SlotEdited runs on the pick and not when
            // the cell loses focus.
            if (slots.IsCurrentCellDirty) slots.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        slots.DataError += delegate(object s, DataGridViewDataErrorEventArgs e) {
            e.ThrowException = false; // a value removed from the list shows empty
        };
        choose.Controls.Add(slots);
        var chooseNote = new Label {
            Dock = DockStyle.Top, Height = 40, Padding = new Padding(6),
            Text = "Choose the track each of the game's music plays. " +
                "Preview a track on the Tracks page. Assignments are offline only: " +
                "online the game plays its own music." };
        choose.Controls.Add(chooseNote);

        // Buttons.
        var buttons = new FlowLayoutPanel {
            Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(6),
            FlowDirection = FlowDirection.LeftToRight };
        play.Text = "▶ Play";
        play.Width = 90;
        play.Click += delegate { Play(); };
        stop.Text = "■ Stop";
        stop.Width = 90;
        stop.Click += delegate { Stop(); };
        save.Text = "Save";
        save.Width = 90;
        save.Click += delegate { Save(); };
        status.AutoSize = true;
        status.Padding = new Padding(10, 7, 0, 0);
        buttons.Controls.AddRange(new Control[] { play, stop, save, status });

        Controls.Add(tabs);
        // As above, the fill goes in before the bar docked at the bottom.
        Controls.Add(buttons);
        FormClosing += AskToSave;

        LoadAlbums();
        BuildSlots();
        // The loading flag is false here, so this selection fills the grid.
        if (albumList.Items.Count > 0) albumList.SelectedIndex = 0;

        status.Text = disc == null
            ? "The game's disc was not found in private\\play-disc: build the " +
              "game first. Imported albums still show."
            : "Double-click a track or press Space to hear it. " +
              "Edit a name, then Save. The game reads the changes when it starts.";
    }

    // An editable grid of one cell per line: clicking the cell opens its editor,
    // so there is no need to double-click it exactly.
    static void SetUpGrid(DataGridView g)
    {
        g.Dock = DockStyle.Fill;
        g.AllowUserToAddRows = false;
        g.AllowUserToDeleteRows = false;
        g.AllowUserToResizeRows = false;
        g.RowHeadersVisible = false;
        g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        g.MultiSelect = false;
        g.BackgroundColor = SystemColors.Window;
        g.BorderStyle = BorderStyle.None;
        g.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
        g.CellClick += delegate(object s, DataGridViewCellEventArgs e) {
            // BeginEdit(true) selects the whole text, so typing replaces the name.
            if (e.RowIndex >= 0 && !g.Columns[e.ColumnIndex].ReadOnly) g.BeginEdit(true);
        };
    }

    // ---------------------------------------------------------------- loading

    void LoadAlbums()
    {
        albums.Clear();
        music.Clear();
        // Without the disc, neither game album is listed and the Assignments page has no rows.
        if (disc != null)
        {
            albums.Add(LoadDoa2u()); // the game's own music first
            albums.Add(LoadDoa1u());
        }

        var known = new[] { "doa2u-movies", "doa3", "doa4" };
        var folders = Directory.Exists(jukebox)
            ? Directory.GetDirectories(jukebox).Select(Path.GetFileName).ToList()
            : new List<string>();
        foreach (var f in known)
            if (!folders.Contains(f, StringComparer.OrdinalIgnoreCase)) folders.Insert(0, f);
        // The three known folders come first in this fixed order, then the rest sorted without
        // regard to case. A folder without tracks.txt is left out.
        foreach (var folder in known.Concat(
                folders.Where(f => !known.Contains(f.ToLowerInvariant()))
                       .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)))
        {
            var key = folder.ToLowerInvariant();
            // These two folders hold only names.txt for the game's albums; their music comes from
            // the disc.
            if (key == "doa2u" || key == "doa1u") continue; // read above, not imported
            var album = LoadFolder(folder);
            if (album != null) albums.Add(album);
        }
        // Names are applied last, so names.txt and its "album =" title override what tracks.txt
        // gave.
        foreach (var album in albums) ApplyNames(album);

        albumList.Items.Clear();
        foreach (var album in albums) albumList.Items.Add(album);
        albumList.Format += (s, e) => {
            var album = (Album)e.ListItem;
            e.Value = album.Tab + "  -  " + album.Title + "  (" + album.Tracks.Count + ")";
        };

        LoadAssignments();
    }

    static uint Le32(byte[] b, int at) { return BitConverter.ToUInt32(b, at); }

    // The game's own music as its music archive lays it out. Each track keeps its
    // place in the archive so it can be read later.
    Album LoadDoa2u()
    {
        const int stringLength = 32; // each name entry gives its first 32 bytes to the name
        int entryLength = 48; // the length of each name entry
        var album = new Album { Tab = "DOA2U", Title = "Dead or Alive 2 Ultimate", Folder = "doa2u" };
        var raw = new List<Track>();
        var file = Path.Combine(disc, "DOA2", "bgm.afs");
        try
        {
            using (var stream = File.OpenRead(file))
            using (var reader = new BinaryReader(stream))
            {
                var head = reader.ReadBytes(8);
                if (head.Length != 8 || Le32(head, 0) != 0x00534641) return album; // "AFS\0"
                uint numbers = Le32(head, 4);
                // Zero tracks, or more than 4096, is taken as a bad header. The cap keeps the
                // offset table read under 8 × 4097 = 32,776 bytes.
                if (numbers == 0 || numbers > 4096) return album;
                int count = (int)numbers;
                // There are count + 1 pairs: one start/size pair per track, then the name table's
                // pair.
                var offsets = reader.ReadBytes(8 * (count + 1));
                if (offsets.Length != 8 * (count + 1)) return album;
                // The entry after the last track gives where the names lie and their size.
                uint firstStart = Le32(offsets, 8 * count);
                uint namesEnd = Le32(offsets, 8 * count + 4);
                // The pair after the last track gives where the name table starts and its size.
                // The table must hold 48 bytes per track and fit in the file. For example, 10
                // tracks need a namesEnd of at least 480. The sum is taken in ulong so a large
                // start plus size cannot wrap round and pass the check.
                if (namesEnd < (uint)entryLength * numbers || firstStart + (ulong)namesEnd > (ulong)stream.Length)
                    return album;
                stream.Seek(firstStart, SeekOrigin.Begin);
                var names = reader.ReadBytes(entryLength * count);
                if (names.Length != entryLength * count) return album;
                for (int i = 0; i < count; i++)
                {
                    uint start = Le32(offsets, 8 * i);
                    uint size = Le32(offsets, 8 * i + 4);
                    // A track whose range runs past the end of the file is skipped, and the rest
                    // of the archive still loads.
                    if (start + (ulong)size > (ulong)stream.Length) continue;
                    // Trailing NULs pad each name out to 32 bytes.
                    var name = Encoding.ASCII.GetString(names, entryLength * i, stringLength).TrimEnd('\0');
                    var track = new Track { File = name, Path = file, Offset = start, Size = size };
                    track.Seconds = Seconds(track);
                    raw.Add(track);
                }
            }
        }
        catch (IOException) { raw.Clear(); }
        catch (UnauthorizedAccessException) { raw.Clear(); }

        // Only the first track for a file name is ever listed. Names compare without regard to
        // letter case.
        var first = new Dictionary<string, Track>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw_track in raw)
            if (!first.ContainsKey(raw_track.File)) first[raw_track.File] = raw_track;

        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in ReadNameLines(Path.Combine(jukebox, "doa2u", "names.txt")))
        {
            Track track;
            // names.txt sets the order, and its tracks come first in the file's order. A line is
            // skipped when its file is unknown or already listed, or when its track is under one
            // second or has no readable length.
            if (!first.TryGetValue(line[0], out track) || track.Seconds < 1 ||
                used.Contains(track.File)) continue;
            track.Name = line[1];
            used.Add(track.File);
            album.Tracks.Add(track);
        }
        // Every remaining track then follows in archive order, named from its file name.
        foreach (var track in raw)
        {
            if (used.Contains(track.File) || track.Seconds < 1) continue;
            used.Add(track.File);
            track.Name = StemLabel(track.File);
            album.Tracks.Add(track);
        }

        // Only this album's tracks become rows on the Assignments page.
        music.Clear();
        music.AddRange(album.Tracks);
        return album;
    }

    // DOA1 keeps its music in plain files, one per track. The named tracks come
    // first, then the rest by file name.
    Album LoadDoa1u()
    {
        var album = new Album { Tab = "DOA1U", Title = "Dead or Alive Ultimate", Folder = "doa1u" };
        var fileList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var file in Directory.GetFiles(Path.Combine(disc, "DOA1", "Sound")))
                fileList[Path.GetFileName(file)] = file;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in ReadNameLines(Path.Combine(jukebox, "doa1u", "names.txt")))
        {
            string file;
            if (!fileList.TryGetValue(line[0], out file)) continue;
            if (!used.Add(line[0])) continue;
            album.Tracks.Add(Doa1Track(file, line[1]));
        }
        foreach (var entry in fileList.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (used.Contains(entry.Key)) continue;
            var track = Doa1Track(entry.Value, StemLabel(entry.Key));
            if (track.Seconds > 0) album.Tracks.Add(track);
        }
        return album;
    }

    static Track Doa1Track(string path, string name)
    {
        var track = new Track { File = Path.GetFileName(path), Name = name, Path = path };
        track.Seconds = Seconds(track);
        return track;
    }

    /// <summary>
    /// Returns [file, name] pairs from "file = name" lines. Text after the first "=" is kept whole,
    /// so "a.adx = x = y" gives ["a.adx", "x = y"]. Comments, the album line and lines with an
    /// empty side are dropped.
    /// </summary>
    static List<string[]> ReadNameLines(string path)
    {
        var lines = new List<string[]>();
        if (!File.Exists(path)) return lines;
        foreach (var raw_line in File.ReadAllLines(path, Encoding.UTF8))
        {
            var line = raw_line.TrimStart('\uFEFF');
            if (line.StartsWith("#")) continue;
            int at = line.IndexOf('=');
            if (at < 0) continue;
            var name = line.Substring(0, at).Trim();
            var text = line.Substring(at + 1).Trim();
            if (name == "" || name == "album" || text == "") continue;
            lines.Add(new[] { name, text });
        }
        return lines;
    }

    // "Main_Game_Theme" becomes "Main Game Theme"
    static string StemLabel(string file)
    {
        var parts = Path.GetFileNameWithoutExtension(file).Split(
            new[] { '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
            if (parts[i].Length > 0)
                parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
        return string.Join(" ", parts);
    }

    // A name that cannot do harm: a file named in an album's list must be a
    // bare file name inside the album's folder.
    static bool BareName(string name)
    {
        // Any "..", even inside a name such as "a..b", is refused.
        return name != "" && name != "." && !name.Contains("..") &&
            name.IndexOfAny(new[] { '/', '\\', ':' }) < 0;
    }

    Album LoadFolder(string folder)
    {
        var listFile = Path.Combine(jukebox, folder, "tracks.txt");
        if (!File.Exists(listFile)) return null;
        var key = folder.ToLowerInvariant();
        // The title takes the full folder name before the tab is cut to 15 characters. For
        // example, folder "my-soundtrack-collection" gets tab "MY-SOUNDTRACK-C" and title
        // "MY-SOUNDTRACK-COLLECTION".
        var album = new Album { Tab = key == "doa3" ? "DOA3" : key == "doa4" ? "DOA4" : folder.ToUpperInvariant(), Folder = folder };
        album.Title = album.Tab;
        if (album.Tab.Length > 15) album.Tab = album.Tab.Substring(0, 15);
        foreach (var line in File.ReadAllLines(listFile, Encoding.UTF8))
        {
            var cells = line.Split('\t');
            // "#title" is tested before comment lines are skipped, so it is the one # line that
            // counts.
            if (cells[0] == "#title" && cells.Length > 1) { album.Title = cells[1]; continue; }
            // Only the first cell (the file) and the fourth (the name) are used here.
            if (line.StartsWith("#") || cells.Length < 4 || !BareName(cells[0])) continue;
            var track = new Track { File = cells[0], Name = cells[3],
                Path = Path.Combine(jukebox, folder, cells[0]) };
            track.Seconds = Seconds(track);
            album.Tracks.Add(track);
        }
        return album;
    }

    void ApplyNames(Album album)
    {
        var namesFile = Path.Combine(jukebox, album.Folder, "names.txt");
        if (!File.Exists(namesFile)) return;
        foreach (var raw_line in File.ReadAllLines(namesFile, Encoding.UTF8))
        {
            var line = raw_line.TrimStart('\uFEFF');
            if (line.StartsWith("#")) continue;
            int at = line.IndexOf('=');
            if (at < 0) continue;
            var name = line.Substring(0, at).Trim();
            var text = line.Substring(at + 1).Trim();
            if (text == "") continue;
            if (name == "album") { album.Title = text; continue; }
            foreach (var track in album.Tracks)
                if (track.File == name) track.Name = text;
        }
    }

    // assignments.txt: one "slot<TAB>album<TAB>track" line each.
    static Dictionary<string, string> ReadAssignments(string path)
    {
        var set = new Dictionary<string, string>();
        if (!File.Exists(path)) return set;
        foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
        {
            if (line.StartsWith("#")) continue;
            var cells = line.Split('\t');
            // A later line for the same slot replaces an earlier one, and cells after the third
            // are dropped. The value kept is "album tab<TAB>track file".
            if (cells.Length >= 3) set[cells[0]] = cells[1] + "\t" + cells[2];
        }
        return set;
    }

    // The text of assignments.txt: the header, each assignment sorted by slot,
    // then the file's own comments and the lines that are not assignments.
    static string AssignmentText(string path, Dictionary<string, string> latest)
    {
        var text = new StringBuilder(
            "# The Jukebox's assignments: the game's music<TAB>album<TAB>track file. Set in game.\n");
        foreach (var pair in latest.OrderBy(pair => pair.Key))
            text.Append(pair.Key + "\t" + pair.Value + "\n");
        if (File.Exists(path))
        {
            // Assignment lines are not copied from the old file, since latest already holds them.
            // The header is skipped so it is not repeated, and blank lines are dropped.
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line == "# The Jukebox's assignments: the game's music<TAB>album<TAB>track file. Set in game.") continue;
                if (line.Trim().Length == 0) continue;
                if (line.StartsWith("#") || line.Split('\t').Length < 3) text.Append(line + "\n");
            }
        }
        return text.ToString();
    }

    // The screen's assignments are applied only to the slots the player opened,
    // merged over what is on disk. Every other slot keeps the track it is
    // assigned elsewhere.
    static Dictionary<string, string> MergeAssignments(string path,
        Dictionary<string, string> picks, IEnumerable<string> edited)
    {
        // For example, the disk holds slots A and B, and the player sets A to the game's own
        // music. A is removed and B is written as it was, even if B's track is no longer listed.
        var latest = ReadAssignments(path);
        foreach (var slot in edited)
        {
            string pick;
            if (picks.TryGetValue(slot, out pick)) latest[slot] = pick;
            else latest.Remove(slot);
        }
        return latest;
    }

    void LoadAssignments()
    {
        assigned.Clear();
        foreach (var pair in ReadAssignments(Path.Combine(jukebox, "assignments.txt")))
            assigned[pair.Key] = pair.Value;
    }

    // ---------------------------------------------------------------- playing

    // A track's bytes, read from its place in its file.
    static byte[] Bytes(Track track)
    {
        using (var stream = File.OpenRead(track.Path))
        {
            // A Size of 0 means the whole file. Tracks loaded from plain files set neither Size
            // nor Offset.
            var size = track.Size != 0 ? track.Size : stream.Length;
            var data = new byte[size];
            stream.Seek(track.Offset, SeekOrigin.Begin);
            int got = 0;
            while (got < size)
            {
                int n = stream.Read(data, got, (int)(size - got));
                // A short read stops here and leaves the rest of the buffer zeroed.
                if (n <= 0) break;
                got += n;
            }
            return data;
        }
    }

    // A track's length, shown only: a track is played whole.
    static double Seconds(Track track)
    {
        try
        {
            using (var stream = File.OpenRead(track.Path))
            {
                var head = new byte[32];
                stream.Seek(track.Offset, SeekOrigin.Begin);
                stream.Read(head, 0, head.Length);
                int channels, rate; long samples;
                // A header that is not recognised, or a file that cannot be read, gives 0. That
                // shows as "?". DOA2U drops such tracks, and DOA1U drops them when they are
                // unnamed.
                if (!Adx.Header(head, out channels, out rate, out samples)) return 0;
                // For example, 2,646,000 samples at 44,100 per second is 60 seconds.
                return (double)samples / rate;
            }
        }
        catch (Exception) { return 0; }
    }

    // ------------------------------------------------------------ browsing

    void ShowAlbum()
    {
        var album = albumList.SelectedItem as Album;
        loading = true;
        grid.Rows.Clear();
        title.Text = album != null ? album.Title : "";
        if (album != null)
        {
            for (int i = 0; i < album.Tracks.Count; i++)
            {
                var track = album.Tracks[i];
                // For example, 59.6 seconds rounds to 60 and shows as "1:00".
                grid.Rows.Add((i + 1).ToString(), track.Name,
                    track.Seconds > 0 ? TimeSpan.FromSeconds(Math.Round(track.Seconds)).ToString(@"m\:ss") : "?",
                    track.File);
                grid.Rows[i].Tag = track;
            }
        }
        loading = false;
    }

    void GridEdited(object sender, DataGridViewCellEventArgs e)
    {
        if (loading || e.RowIndex < 0 || e.ColumnIndex != 1) return;
        var track = (Track)grid.Rows[e.RowIndex].Tag;
        var text = (Convert.ToString(grid.Rows[e.RowIndex].Cells[1].Value) ?? "").Trim();
        // An empty name is refused and the old name goes back in the cell. That re-enters here,
        // finds the text equal to track.Name, and returns.
        if (text == "") { grid.Rows[e.RowIndex].Cells[1].Value = track.Name; return; }
        if (text == track.Name) return;
        track.Name = text;
        dirty = true;
        albumList.Refresh();
        // The drop-down shows track names, so it is rebuilt after a rename.
        BuildSlots(); // the game's music lists track names
    }

    static string TrackLabel(Album album, Track track)
    {
        return album.Tab + "  ·  " + track.Name;
    }

    // The game's music: one row per piece, track chosen from a drop-down.
    void BuildSlots()
    {
        loading = true;
        var column = (DataGridViewComboBoxColumn)slots.Columns[1];
        var choices = new List<Choice> { new Choice(null, null) };
        foreach (var album in albums)
            foreach (var track in album.Tracks)
                choices.Add(new Choice(album, track));

        // Rows are cleared before the choice list, so no row ever holds a value missing from the
        // list.
        int firstRow = slots.FirstDisplayedScrollingRowIndex;
        slots.Rows.Clear();
        column.Items.Clear();
        column.Items.AddRange(choices.Cast<object>().ToArray());
        foreach (var track in music)
        {
            var pick = choices[0]; // the game's own music
            string chosen;
            // An assignment whose album or track is not listed shows as the game's own music. It
            // stays in assigned, so Save keeps it unless this slot is edited.
            if (assigned.TryGetValue(track.File, out chosen))
            {
                var part = chosen.Split('\t');
                var found = choices.FirstOrDefault(c =>
                    c.Track != null && c.Album.Tab == part[0] && c.Track.File == part[1]);
                pick = found ?? choices[0];
            }
            int row = slots.Rows.Add(track.Name, pick);
            // The Tag holds the slot's file name, which is the key in assigned.
            slots.Rows[row].Tag = track.File;
        }
        if (firstRow >= 0 && firstRow < slots.Rows.Count)
            slots.FirstDisplayedScrollingRowIndex = firstRow; // keep the scroll position
        loading = false;
    }

    // The drop-down's entry for a value: the value itself when it is a Choice, else the entry
    // that shows its text.
    Choice ChoiceShown(object value)
    {
        return value as Choice ?? ((DataGridViewComboBoxColumn)slots.Columns[1]).Items
            .Cast<Choice>().FirstOrDefault(c => c.ToString() == Convert.ToString(value));
    }

    void SlotEdited(object sender, DataGridViewCellEventArgs e)
    {
        if (loading || e.RowIndex < 0 || e.ColumnIndex != 1) return;
        var file = (string)slots.Rows[e.RowIndex].Tag;
        // Under Mono the cell holds the text shown, not its Choice.
        var choice = ChoiceShown(slots.Rows[e.RowIndex].Cells[1].Value);
        // Marks the slot so Save writes it, even when it is set back to the game's own music,
        // which removes its line.
        editedSlots.Add(file);
        if (choice == null || choice.Track == null)
            assigned.Remove(file); // The game's own music
        else assigned[file] = choice.Album.Tab + "\t" + choice.Track.File;
        dirty = true;
    }

    // ------------------------------------------------------------ transport

    void Play()
    {
        if (grid.CurrentRow == null) return;
        var track = (Track)grid.CurrentRow.Tag;
        Stop();
        // Stop has already raised playId, and this id is taken after that.
        int id = ++playId;
        status.Text = "Loading " + track.Name + "...";
        // Decoding runs off the form's thread. The result comes back through BeginInvoke because
        // the player and the status label belong to the form's thread.
        var worker = new Thread(() =>
        {
            byte[] wav = null;
            string error = null;
            try { wav = Adx.ToWav(Bytes(track)); }
            catch (Exception e) { error = e.Message; }
            // Every Play and Stop raises playId. A track that finishes loading after a newer Play
            // or a Stop finds its id out of date and is dropped, so it never plays over the newer
            // choice. A window closed meanwhile makes BeginInvoke throw InvalidOperationException,
            // which is swallowed: nothing is left to play into.
            try
            {
                BeginInvoke((Action)(() => {
                    if (id != playId) return;
                    if (wav == null)
                    {
                        status.Text = "Cannot play " + track.Name + ": " + error;
                        return;
                    }
                    player = new SoundPlayer(new MemoryStream(wav));
                    player.Play();
                    status.Text = "Playing " + track.Name + "  (" + track.File + ")";
                }));
            }
            catch (InvalidOperationException) { }
        });
        worker.IsBackground = true;
        worker.Start();
    }

    void Stop()
    {
        playId++;
        if (player != null) { player.Stop(); player.Dispose(); player = null; }
        status.Text = "Stopped";
    }

    // ------------------------------------------------------------ saving

    // Writes all of the text into a file that did not exist before and is then
    // moved over the old one, so no reader ever sees the file half written.
    static void AtomicText(string path, string text)
    {
        // The random suffix and CreateNew make the staging file new every time, never an old
        // leftover.
        var staging = path + ".tmp." + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(staging, FileMode.CreateNew,
                       FileAccess.Write, FileShare.None))
            {
                // No byte-order mark is written.
                var bytes = new UTF8Encoding(false).GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true); // the bytes reach the disk before the rename
            }
            // File.Replace needs an existing target, so a first save moves the file into place
            // instead.
            if (File.Exists(path)) File.Replace(staging, path, null);
            else File.Move(staging, path);
        }
        finally
        {
            // The staging file is left behind only when the replace or move failed.
            if (File.Exists(staging)) File.Delete(staging);
        }
    }

    // A name cannot contain a tab or a line end.
    static string RecordText(string text)
    {
        // For example, "Hello\tWorld" becomes "Hello World", keeping each record on one line.
        return (text ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }

    // What a line names: the text before its first "=", or null for a line
    // without one.
    static string RecordKey(string line)
    {
        int at = line.IndexOf('=');
        return at < 0 ? null : line.Substring(0, at).Trim();
    }

    // Rewrites the names file with the album's name and each of its tracks'
    // names. Comments, blanks and lines for other files stay as they were.
    // A track the file had no line for is added at the end.
    static void MergeNames(string path, Album album)
    {
        bool existed = File.Exists(path);
        var kept = new List<string>();
        bool hadAlbum = false;
        var written = new HashSet<string>();
        if (existed)
            foreach (var raw_line in File.ReadAllLines(path, Encoding.UTF8))
            {
                var line = raw_line.TrimStart('\uFEFF');
                var key = line.StartsWith("#") ? null : RecordKey(line);
                // Every "album" line is rewritten with the current title. A line for a listed
                // track is rewritten in place with the track's current name.
                if (key == "album")
                {
                    kept.Add("album = " + RecordText(album.Title));
                    hadAlbum = true;
                }
                else
                {
                    Track track = key == null ? null : album.Tracks.Find(t => t.File == key);
                    if (track == null) kept.Add(line);
                    else
                    {
                        kept.Add(track.File + " = " + RecordText(track.Name));
                        written.Add(track.File);
                    }
                }
            }
        if (!hadAlbum) kept.Add("album = " + RecordText(album.Title));
        foreach (var track in album.Tracks)
            if (written.Add(track.File)) kept.Add(track.File + " = " + RecordText(track.Name));
        var text = new StringBuilder();
        if (!existed)
        {
            // The header goes only into a new file, so an existing file's own top lines are not
            // doubled.
            text.Append("# The Jukebox's names for the " + album.Tab + " album's tracks.\n");
            text.Append("# Change the text after \"=\" and save; the game reads this file when it starts.\n");
            text.Append("# Leave the file name before \"=\" as it is.\n\n");
        }
        foreach (var line in kept) text.Append(line + "\n");
        AtomicText(path, text.ToString());
    }

    bool Save()
    {
        // Ending an edit first pushes typed text through GridEdited and SlotEdited before anything
        // is written.
        if (grid.IsCurrentCellInEditMode) grid.EndEdit();
        try
        {
            Directory.CreateDirectory(jukebox);
            if (slots.IsCurrentCellInEditMode) slots.EndEdit();
            var list = Path.Combine(jukebox, "assignments.txt");
            var latest = MergeAssignments(list, assigned, editedSlots);
            // Every album's names file is rewritten, changed or not, and the assignments are
            // written after. If a write fails partway, dirty and the edited slots stay as they
            // were, so saving again writes everything.
            foreach (var album in albums)
            {
                var dir = Path.Combine(jukebox, album.Folder);
                Directory.CreateDirectory(dir);
                MergeNames(Path.Combine(dir, "names.txt"), album);
            }
            AtomicText(list, AssignmentText(list, latest));
            // The screen's picks renew from what is on disk, not from the
            // screen's own copy: a record the editor kept is shown here too.
            assigned.Clear();
            foreach (var pair in latest) assigned[pair.Key] = pair.Value;
            editedSlots.Clear();
            dirty = false;
            status.Text = "Saved. Restart the game if it is running to hear the changes.";
            return true;
        }
        catch (Exception e)
        {
            MessageBox.Show("Could not save: " + e.Message, Text);
            return false;
        }
    }

    void AskToSave(object sender, FormClosingEventArgs e)
    {
        // Playback stops even when the close is then cancelled.
        Stop();
        if (!dirty) return;
        var answer = MessageBox.Show("Save your changes?", Text, MessageBoxButtons.YesNoCancel);
        // Cancel, or a save that fails, keeps the window open.
        if (answer == DialogResult.Cancel || (answer == DialogResult.Yes && !Save())) e.Cancel = true;
    }
}
