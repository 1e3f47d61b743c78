/*
 * Each test starts the plug-in through HostRun as single player, room host or room client, feeds
 * it a script of commands (keys, waits, clicks, level changes, network events), and checks lines
 * in the log that comes back. The tests use After to look only at output from a given command on,
 * with an optional index that picks a later repeat of that command, counting from 0. Config and
 * RunIn seed settings before a run, and the saved .cfg is read afterwards.
 */
using System.Text.RegularExpressions;
using static HostRun;

// The hidden instrument, playing it in each room, the panel and the test keys.
public class PlayTests
{
    const string Spawned = "[钢琴] 隐形钢琴已生成";

    [Fact]
    public void Spawn_TakesTheRoomsWay()
    {
        // Single player spawns locally with view ID 0 and 18 keys. The host instantiates its piano
        // over the network as 1001, while the client creates none and adopts the host's 2001 once
        // hostpiano has run.
        Assert.Contains(Spawned + " 模式=单人 ViewID=0 键数=18", Run("", "wait 0.1"));
        string host = Run("--room host", "wait 0.1");
        Assert.Contains("[Photon] Instantiate Valuables/05 Wide/Valuable Manor Piano ViewID=1001", host);
        Assert.Contains(Spawned + " 模式=多人-房主 ViewID=1001", host);
        string client = Run("--room client", "hostpiano");
        Assert.Contains("[钢琴] 客机已找到房主的钢琴 ViewID=2001", client);
        Assert.Contains(Spawned + " 模式=多人-客机 ViewID=2001", client);
    }

    [Fact]
    public void Spawn_WaitsOutsideALevelAndInAShop_AndAClientMakesAGhostAfterSixSeconds()
    {
        foreach (string level in new[] { "none", "Level - Shop" })
        {
            string log = Run("", "level " + level, "wait 3", "level Level - Manor", "wait 2");
            Assert.Contains("[钢琴] 等待生成隐形钢琴：不在关卡场景（商店/卡车不生成）", log);
            Assert.DoesNotContain(Spawned, After(log, "wait 3"));
            Assert.Contains(Spawned, After(log, "wait 2"));
        }
        // A client with no host piano waits six seconds. At 5.5 s there is still no ghost, by 8 s
        // there is one, and it is never network-instantiated, so view ID 3001 never appears.
        string client = Run("--room client", "wait 5.5", "wait 2.5");
        Assert.DoesNotContain("幽灵琴", After(client, "wait 5.5"));
        Assert.DoesNotContain("ViewID=3001", client);
        Assert.Contains("[钢琴] 未找到房主的钢琴，已生成本地幽灵琴（仅本地发声）", After(client, "wait 2.5"));
    }

    [Fact]
    public void Keys_SoundThroughTheRoomsPath()
    {
        string single = Run("", "[", "z", "2");
        Assert.Contains("[钢琴] 演奏 C3 (MIDI 48 → idx 0)", After(single, "z"));
        Assert.Contains("[Audio] Valuable Manor Piano: Piano_C3 pitch=1.000", After(single, "z"));
        // Pitch 1.189 is 2^(3/12): the C5 sample raised three semitones.
        Assert.Contains("[Audio] Valuable Manor Piano: Piano_C5 pitch=1.189", After(single, "2"));
        Assert.DoesNotContain("SimplePiano_LocalAudio", single);
        string host = After(Run("--room host", "[", "z"), "z");
        // The host sends an RPC to all on its piano's view, with the key index and 0. The client
        // instead raises event 180 to the master with only the index, and still hears its own
        // note.
        Assert.Contains("[Photon] RPC MusicKeyPressedRPC(0, 0) → All ViewID=1001", host);
        Assert.Contains("[Audio] Valuable Manor Piano: Piano_C3", host);
        string client = After(Run("--room client", "hostpiano", "[", "z"), "z");
        Assert.Contains("[Photon] RaiseEvent 180 → MasterClient [0]", client);
        Assert.Contains("[Audio] Valuable Manor Piano: Piano_C3", client);
    }

    [Fact]
    public void Keys_OctaveStaysIn0To6_AndNotesOutOfRangeAreRefused()
    {
        // "," sets the octave to 0. From there the sixth "." (index 5) reaches 6, and the seventh
        // leaves it at 6; at that octave key 8 gives MIDI 161, which is refused.
        string log = Run("", "[", ",", ".", ".", ".", ".", ".", ".", ".", "8");
        Assert.Contains("[钢琴] 八度=0", After(log, ","));
        Assert.Contains("[钢琴] 八度=6", After(log, ".", 5));
        Assert.Contains("[钢琴] 八度=6", After(log, ".", 6));
        Assert.Contains("[钢琴] 超出音域：MIDI=161（可用 48~121）", After(log, "8"));
        // The banjo has only 32 slots (8×4 on its panel), so index 36 is refused and nothing
        // sounds.
        string banjo = RunIn(Config("[钢琴]\n乐器 = 班卓\n"), "", "[", "i");
        Assert.Contains("[钢琴] 索引越界：MIDI=84 idx=36 上限=32", After(banjo, "i"));
        Assert.DoesNotContain("[Audio]", After(banjo, "i"));
    }

    [Fact]
    public void Panel_DrawsEachInstrumentAndTheButtonCyclesThem()
    {
        // With the panel pinned at 100,200, the close button is drawn at y 120, 80 above the
        // configured y.
        string config = Config("[钢琴界面]\n面板坐标 = 100,200\n");
        string log = RunIn(config, "", "[", "screen", "click 乐器: 钢琴", "wait 2", "screen", "click 乐器: 吉他", "wait 2", "screen",
            "click 乐器: 竖琴", "wait 2", "screen", "click 乐器: 班卓");
        string piano = After(log, "screen");
        Assert.Contains("Label 钢琴　音域 C3~B8　键位 18×6=108　[ 关闭 (x:100, y:120", piano);
        Assert.Contains("Label 白键 Z-M", piano);
        Assert.Contains("Label 曲目: 无（放进 Songs 目录后按 ↻）", piano);
        Assert.Contains("Button ▶|", piano);
        Assert.Contains("Label C3 | Z", piano);
        Assert.Contains("Label C#5 | 1", piano);
        // Clicks cycle piano → guitar → harp → banjo → piano. Each switch respawns that
        // instrument's valuable, whose first key sample is Guitar_C3 within two seconds, and the
        // final choice is saved.
        Assert.Contains("[钢琴] 已切换乐器: 吉他 → Valuables/04 Big/Valuable Arctic Guitar", log);
        string guitar = After(log, "screen", 1);
        Assert.Contains("首键=Guitar_C3", After(log, "wait 2"));
        Assert.Contains("Label 吉他　音域 C3~B6　键位 12×4=48", guitar);
        Assert.Contains("Label Z | C3", guitar);
        Assert.Contains("Label e ", guitar);
        string harp = After(log, "screen", 2);
        Assert.Contains("Label 竖琴　音域 C3~B7　键位 15×5=75", harp);
        Assert.Contains("Label C3 | Z", harp);
        Assert.DoesNotContain("Label C#3 | ", harp);
        string banjo = After(log, "screen", 3);
        Assert.Contains("Label 班卓　音域 C3~B6　键位 8×4=32", banjo);
        Assert.Contains("Label C#3 | ", banjo);
        Assert.Contains("[钢琴] 已切换乐器: 钢琴", log);
        Assert.Contains("乐器 = 钢琴", File.ReadAllText(Path.Combine(config, "brametia.SimplePiano.cfg")));
    }

    [Fact]
    public void MoreUiPanel_DrawsTheKeyboardAtItsPlaceAndADragInEditModeSavesIt()
    {
        string own = After(Run("", "[", "screen"), "screen");
        Assert.Contains("Label 钢琴　音域 C3~B8　键位 18×6=108　[ 关闭 (x:510, y:754", own);

        string config = Config("[钢琴界面]\n钢琴面板X = 300\n钢琴面板Y = 500\n");
        // Under --moreui the keyboard is drawn once, at the configured 300,500, with the close
        // button at y 420. A 50,50 drag outside edit mode saves nothing. The same drag in edit
        // mode moves it to 350,550, which is logged, redrawn at y 470 and written to the .cfg.
        string log = RunIn(config, "--moreui", "[", "screen", "drag 400 600 450 650", "editmode on", "drag 400 600 450 650", "screen");
        Assert.Contains("[钢琴] 已注册到 MoreUIPanel：重载=3参数(带可拖范围)", log);
        string drawn = After(log, "screen");
        Assert.Single(Regex.Matches(drawn, "Label 钢琴　音域"));
        Assert.Contains("Label 钢琴　音域 C3~B8　键位 18×6=108　[ 关闭 (x:300, y:420", drawn);
        Assert.DoesNotContain("键盘位置已保存", After(log, "drag 400 600 450 650"));
        Assert.Contains("[钢琴] 键盘位置已保存: 350,550", After(log, "drag 400 600 450 650", 1));
        Assert.Contains("(x:350, y:470", After(log, "screen", 1));
        string cfg = File.ReadAllText(Path.Combine(config, "brametia.SimplePiano.cfg"));
        Assert.Contains("钢琴面板X = 350", cfg);
        Assert.Contains("钢琴面板Y = 550", cfg);
    }

    [Fact]
    public void Relay_TheMasterPassesAClientsNoteOnAndAClientPlaysTheMasters()
    {
        // As master, an event 180 carrying index 12 is relayed as an RPC to player 3 alone and as
        // event 185 to actor 3. The master plays nothing itself.
        string master = After(Run("--room host", "wait 0.1", "event 180 12"), "event 180 12");
        Assert.Contains("[Photon] RPC MusicKeyPressedRPC(12, 0) → Player 3 ViewID=1001", master);
        Assert.DoesNotContain("→ Player 2", master);
        Assert.Contains("[Photon] RaiseEvent 185 → Actors 3 [12]", master);
        Assert.DoesNotContain("[Audio]", master);
        // A client holding the host's piano ignores 185 and does not relay 180. A ghost client
        // sounds 185 itself: index 12 maps to 48 + 4·(12/6) + 12%6 = 56, which is G#3.
        string client = Run("--room client", "hostpiano", "event 185 12", "event 180 12");
        Assert.DoesNotContain("[Audio]", After(client, "event 185 12"));
        Assert.DoesNotContain("[Photon] R", After(client, "event 180 12"));
        string ghost = Run("--room client", "wait 6.5", "event 185 12");
        Assert.Contains("[Audio] Valuable Manor Piano: Piano_G#3 pitch=1.000", After(ghost, "event 185 12"));
    }

    [Fact]
    public void Placement_TruckModeOnceElseUnderThePlayer()
    {
        // In truck mode the piano is pinned once, on the first note, and later notes leave it.
        // With truck mode off and a depth of 2, the logged y is -2.0.
        string truck = Run("", "[", "z", "x");
        Assert.Contains("[钢琴] 钢琴已固定在卡车 @(0.0, 0.1, -20.0)", After(truck, "z"));
        Assert.DoesNotContain("钢琴已固定", After(truck, "x"));
        string follow = RunIn(Config("[钢琴]\n固定在卡车 = false\n跟随深度(米) = 2\n"), "--room client", "hostpiano", "[", "z");
        Assert.Contains("[钢琴] 钢琴已固定在演奏者脚下 @(10.0, -2.0, 5.0)", After(follow, "z"));
    }

    [Fact]
    public void TestKeys_MeasureEveryIndexRespawnAndPlayTheScale()
    {
        // F10 logs all 108 indexes, and each must follow 48 + 4·(idx/6) + idx%6, so idx 7 gives
        // 53. F9 then plays one index per group of six, 0, 6 … 102, which is 18 notes, before
        // logging the end.
        string log = Run("", "F10", "F7", "F9", "wait 8");
        MatchCollection measured = Regex.Matches(After(log, "F10"), @"(\d+):Piano_\S+=(\d+) ");
        Assert.Equal(108, measured.Count);
        foreach (Match m in measured)
        {
            int idx = int.Parse(m.Groups[1].Value);
            Assert.Equal(48 + 4 * (idx / 6) + idx % 6, int.Parse(m.Groups[2].Value));
        }
        Assert.Contains("[钢琴] 已请求在当前位置重新生成钢琴", After(log, "F7"));
        string scale = After(log, "F9");
        Assert.Contains(Spawned, scale);
        Assert.Contains("[钢琴测试] idx=0 播放=成功", scale);
        Assert.DoesNotContain("idx=6 ", scale);
        string rest = After(log, "wait 8");
        Assert.Equal(18, Regex.Matches(rest, "钢琴测试\\] idx=").Count);
        Assert.Contains("[钢琴测试] idx=102 播放=成功", rest);
        Assert.Contains("[钢琴测试] 结束", rest);
    }

    [Fact]
    public void LeavingTheLevel_ClosesThePanelAndStopsTheSong()
    {
        string config = Config();
        File.WriteAllText(Path.Combine(SongFolder(config), "a.txt"), "0 C4\n5 E4\n");
        string log = RunIn(config, "", "[", "Return", "level none", "input d", "level Level - Manor", "[", "level Level - Shop");
        string left = After(log, "level none");
        Assert.Contains("[钢琴] 已离开关卡场景，面板自动关闭", left);
        Assert.Contains("[钢琴] 演奏结束: a", left);
        Assert.Contains("KeyDown(D)=True", After(log, "input d"));
        Assert.Contains("cursor Locked hidden", After(log, "input d"));
        Assert.Contains("[钢琴] 已离开关卡场景，面板自动关闭", After(log, "level Level - Shop"));
    }

    [Fact]
    public void Local2D_PlaysTheKeysSoundAtTheVolumeCappedAt1()
    {
        // Volume 1.5 is capped at 1.00. With 2D on, the note sounds on both the piano and the
        // local source; pitch 1.122 is 2^(2/12), D3 from the C3 sample.
        string log = RunIn(Config("[钢琴]\n同时本地播放（2D） = true\n音量 = 1.5\n"), "", "[", "x");
        Assert.Contains("[Audio] Valuable Manor Piano: Piano_C3 pitch=1.122 volume=1.00", After(log, "x"));
        Assert.Contains("[Audio] SimplePiano_LocalAudio: Piano_C3 pitch=1.122 volume=1.00", After(log, "x"));
    }
}
