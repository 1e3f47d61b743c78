/*
 * The first two cases write one file into a fresh song folder, load every song and compare notes
 * as MIDI@seconds. The rest drive the plug-in through HostRun to load, list, select, play and stop
 * songs, checking the log.
 */
using System.Text;
using BepInEx;
using SimplePiano;
using static HostRun;

// The song library (src/Songs.cs): listing, selecting and playing songs.
public class SongTests
{
    static List<Song> Load(string file, byte[] data)
    {
        // Points the config root at a fresh folder before writing, so LoadAll reads the song
        // folder under it.
        Paths.ConfigPath = Config();
        File.WriteAllBytes(Path.Combine(SongFolder(Paths.ConfigPath), file), data);
        return Songs.LoadAll();
    }

    static string Notes(Song song) => string.Join(" ", song.Notes.Select(n => n.Midi + "@" + n.Time.ToString("0.###")));

    /// <summary>
    /// A chunk is a four-letter ASCII id, then the data length as four big-endian bytes, then the
    /// data. Six data bytes give 00 00 00 06.
    /// </summary>
    static byte[] Chunk(string id, params byte[] data) =>
        [.. Encoding.ASCII.GetBytes(id), (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length, .. data];

    [Fact]
    public void Txt_ReadsNumbersNamesAndChordsInTimeOrder()
    {
        // Comment and blank lines are skipped, and "0 C4 64" makes a chord of 60 and 64. Notes are
        // sorted by time, and the duration is the last onset, 1.5.
        Song song = Load("Tune.txt", Encoding.UTF8.GetBytes("# intro\n\n1.5 E4\n0 C4 64\n0.5 C#4 61\n")).Single();
        Assert.Equal("Tune", song.Name);
        Assert.Equal("60@0 64@0 61@0.5 61@0.5 64@1.5", Notes(song));
        Assert.Equal(1.5f, song.Duration);
    }

    [Fact]
    public void Midi_Format1FollowsTempoChangesAndRunningStatusAndLeavesOutDrumsAndReleases()
    {
        byte[] tempo = Chunk("MTrk", 0x00, 0xFF, 0x51, 0x03, 0x07, 0xA1, 0x20,      // 120 bpm
            0x81, 0x40, 0xFF, 0x51, 0x03, 0x0F, 0x42, 0x40,                             // tick 192: 60 bpm
            0x00, 0xFF, 0x2F, 0x00);
        byte[] notes = Chunk("MTrk", 0x00, 0x90, 0x3C, 0x64,                          // tick 0: C4
            0x60, 0x3E, 0x64,                                                           // tick 96: D4, running status
            0x00, 0x99, 0x24, 0x64,                                                     // drum
            0x60, 0x90, 0x3C, 0x00,                                                     // tick 192: velocity 0
            0x60, 0x43, 0x64,                                                           // tick 288: G4
            0x00, 0xFF, 0x2F, 0x00);
        // The header gives format 1, two tracks and 96 ticks per quarter, and delta 81 40 reads as
        // 192. At 120 bpm a tick is 1/192 s, so D4 at tick 96 (running status) is at 0.5 s. From
        // tick 192, at 1 s, the tempo is 60 bpm, so G4 at tick 288 is at 2 s. The drum note and
        // the velocity-0 note are left out.
        byte[] file = [.. Chunk("MThd", 0, 1, 0, 2, 0, 96), .. tempo, .. notes];
        Song song = Load("a.mid", file).Single();
        Assert.Equal("60@0 62@0.5 67@2", Notes(song));
        Assert.Equal(2f, song.Duration);
    }

    [Fact]
    public void ABrokenFileOrLineIsLeftOutWithAWarningAndTheRestLoadInNameOrder()
    {
        string config = Config();
        string folder = SongFolder(config);
        File.WriteAllText(Path.Combine(folder, "c.txt"), "0 C4\nhello\n");
        File.WriteAllBytes(Path.Combine(folder, "b.mid"), Encoding.ASCII.GetBytes("MThd"));
        File.WriteAllText(Path.Combine(folder, "a.txt"), "0 60\n");
        // b.mid and the bad line of c.txt are logged while c keeps its good line, and "'" steps
        // from the first song, a, to c.
        string log = RunIn(config, "", "[", "'");
        Assert.Contains("[钢琴] 曲目 b.mid 读取失败", log);
        Assert.Contains("[钢琴] 曲目 c.txt 第 2 行无法解析，已跳过", log);
        Assert.Contains("[钢琴] 已加载曲目 2 首（a …）", log);
        Assert.Contains("[钢琴] 选曲: c", After(log, "'"));
    }

    [Fact]
    public void Songs_AreListedSelectedAndPlayedInTime()
    {
        string config = Config();
        File.WriteAllText(Path.Combine(SongFolder(config), "a.txt"), "0 C4\n0 E4\n0.5 G4\n");
        File.WriteAllText(Path.Combine(SongFolder(config), "b.txt"), "0 72\n1 76\n");
        // "'" steps forward and ";" back, both wrapping. Return starts a, shifts the octave to fit
        // its lowest note, C4, plays both onsets at 0 and G4 only after 0.5 s.
        string log = RunIn(config, "", "[", "'", "'", ";", "click b", "click a", "Return", "wait 0.6", "Return", "Return",
            "F6", "click ↻", "click ▶|", "click ▶", "click ■");
        Assert.Contains("[钢琴] 选曲: b", After(log, "'"));
        Assert.Contains("[钢琴] 选曲: a", After(log, "'", 1));
        Assert.Contains("[钢琴] 选曲: b", After(log, ";"));
        Assert.Contains("[钢琴] 选曲: b", After(log, "click b"));
        string start = After(log, "Return");
        Assert.Contains("[钢琴] 键盘八度自动切到 1（对齐曲子最低音）", start);
        Assert.Contains("[钢琴] 开始演奏: a（3 个音，时长 0.5s）", start);
        Assert.Contains("[钢琴] 演奏 C4 (MIDI 60 → idx 18)", start);
        Assert.Contains("[Audio] Valuable Manor Piano: Piano_C4 pitch=1.000", start);
        Assert.Contains("[钢琴] 演奏 E4", start);
        Assert.DoesNotContain("G4", start);
        Assert.Contains("[钢琴] 演奏 G4", After(log, "wait 0.6"));
        Assert.Contains("[钢琴] 演奏结束: a", After(log, "wait 0.6"));
        Assert.Contains("[钢琴] 已停止演奏", After(log, "Return", 2));
        Assert.Contains("[钢琴] 重新扫描曲目: 2 首", After(log, "F6"));
        Assert.Contains("[钢琴] 重扫曲目: 2", After(log, "click ↻"));
        Assert.Contains("[钢琴] 开始演奏: b", After(log, "click ▶"));
        Assert.Contains("[钢琴] 停止演奏", After(log, "click ■"));
    }
}
