using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class JukeboxEditorTests : Fixtures
{
    static void Disc(params System.Tuple<string, byte[], uint>[] files)
    {
        Write("private/play-disc/DOA2/bgm.afs", Afs(files));
    }

    static void Imported(string tracks)
    {
        Write("jukebox/mine/tracks.txt", "#title\tMy Album\n" + tracks);
        Write("jukebox/mine/one.adx", AdxFile(2));
        Write("jukebox/mine/names.txt", "# kept\nother.adx = Other\none.adx = Renamed\n");
    }

    [Fact]
    public void ListsTheGamesMusicTheOlderGameAndImportedAlbums()
    {
        Disc(Entry("b_side.adx", AdxFile(2)), Entry("a.adx", AdxFile(2)), Entry("short.adx", AdxFile(0.5)), Entry("c.adx", AdxFile(2)));
        Write("private/play-disc/DOA1/Sound/Theme_One.adx", AdxFile(2));
        Write("jukebox/doa2u/names.txt", "# names\nc.adx = Third\na.adx = First\n");
        Imported("one.adx\tx\ty\tSong One\n");
        using (var editor = new JukeboxEditor())
        {
            var albums = Get<List<Album>>(editor, "albums");
            Assert.Equal(new[] { "DOA2U", "DOA1U", "MINE" }, albums.Select(a => a.Tab));
            Assert.Equal(new[] { "Third", "First", "B Side" }, albums[0].Tracks.Select(t => t.Name));
            Assert.Equal("Theme One", albums[1].Tracks.Single().Name);
            Assert.Equal("My Album", albums[2].Title);
            Assert.Equal("Renamed", albums[2].Tracks.Single().Name);
        }
    }

    [Fact]
    public void SavesARenamedAlbumAndTrackIntoNamesTxt()
    {
        Imported("one.adx\tx\ty\tSong One\n");
        using (var editor = new JukeboxEditor())
        {
            Get<TextBox>(editor, "title").Text = "New Album";
            Get<DataGridView>(editor, "grid").Rows[0].Cells[1].Value = "New Song";
            Assert.True((bool)Call(editor, "Save"));
        }
        Assert.Equal(new[] { "# kept", "other.adx = Other", "one.adx = New Song", "album = New Album" },
            File.ReadAllLines(Path.Combine(Root, "jukebox/mine/names.txt")));
    }

    [Fact]
    public void SavesAnAssignmentAndRemovesItWhenSetBackToTheGamesMusic()
    {
        Disc(Entry("a.adx", AdxFile(2)), Entry("b.adx", AdxFile(2)));
        Imported("one.adx\tx\ty\tSong One\n");
        var list = Write("jukebox/assignments.txt", "b.adx\tMINE\tone.adx\n");
        using (var editor = new JukeboxEditor())
        {
            editor.Show();
            var slots = Get<DataGridView>(editor, "slots");
            var count = ((DataGridViewComboBoxColumn)slots.Columns[1]).Items.Count;
            System.Action<int> pick = index => {
                slots.CurrentCell = slots.Rows[0].Cells[1];
                slots.BeginEdit(true);
                ((ComboBox)slots.EditingControl).SelectedIndex = index;
            };
            pick(count - 1);
            Call(editor, "Save");
            Assert.Equal(new[] { "a.adx\tMINE\tone.adx", "b.adx\tMINE\tone.adx" }, File.ReadAllLines(list).Skip(1));
            pick(0);
            Call(editor, "Save");
            Assert.Equal(new[] { "b.adx\tMINE\tone.adx" }, File.ReadAllLines(list).Skip(1));
        }
    }

    [Fact]
    public void PreviewDecodesAnArchivedTrackToWav()
    {
        Disc(Entry("a.adx", new byte[100]), Entry("b.adx", AdxFile(1.5)));
        using (var editor = new JukeboxEditor())
        {
            var track = Get<List<Album>>(editor, "albums")[0].Tracks.Single();
            var wav = Adx.ToWav((byte[])Call(typeof(JukeboxEditor), "Bytes", track));
            Assert.Equal(12000 * 2, System.BitConverter.ToInt32(wav, 40));
            Assert.Equal(12000 * 2, wav.Length - 44);
            // The first sample is its code, 1, times the frame's scale, 0x00FF + 1.
            Assert.Equal(256, System.BitConverter.ToInt16(wav, 44));
        }
        Assert.Throws<InvalidDataException>(() => Adx.ToWav(new byte[64]));
    }

    [Fact]
    public void ABadArchiveHeaderListsNoTracksAndATrackPastTheEndIsSkipped()
    {
        Disc(Entry("a.adx", AdxFile(2)), Entry("long.adx", AdxFile(2), 1 << 20), Entry("c.adx", AdxFile(2)));
        using (var editor = new JukeboxEditor())
            Assert.Equal(new[] { "A", "C" }, Get<List<Album>>(editor, "albums")[0].Tracks.Select(t => t.Name));
        var bytes = Afs(Entry("a.adx", AdxFile(2)));
        bytes[4] = 0;
        Write("private/play-disc/DOA2/bgm.afs", bytes);
        using (var editor = new JukeboxEditor())
            Assert.Empty(Get<List<Album>>(editor, "albums")[0].Tracks);
    }

    [Fact]
    public void WithoutTheDiscImportedAlbumsShowAndUnsafeFileNamesAreSkipped()
    {
        Imported("one.adx\tx\ty\tSong One\n../one.adx\tx\ty\tOutside\n");
        using (var editor = new JukeboxEditor())
        {
            Assert.Equal("Renamed", Get<List<Album>>(editor, "albums").Single().Tracks.Single().Name);
            Assert.Contains("was not found", Get<Label>(editor, "status").Text);
        }
    }
}
