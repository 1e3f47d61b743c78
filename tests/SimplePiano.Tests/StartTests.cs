/*
 * Starts the plug-in with an empty or seeded config folder and checks its startup log and the
 * settings it writes. It also checks the copy from the PianoSimple files and how an open panel
 * withholds input from the player's controls and other mods' hotkeys.
 */
using static HostRun;

// What the plug-in does when the host loads it, and how the panel takes
// over the game's input.
public class StartTests
{
    [Fact]
    public void Load_BindsEverySettingListsTheSongsAndPatchesInput()
    {
        string config = Config();
        // With an empty config every setting is written with its default, the song folder sits
        // under the config root, and three InputManager getters are patched.
        string log = RunIn(config, "");
        Assert.Contains("[钢琴] 曲目目录: " + Path.Combine(config, "SimplePiano", "Songs"), log);
        Assert.Contains("[钢琴] 已加载曲目 0 首", log);
        Assert.Contains("[钢琴] InputManager 已拦截 3 个取值方法", log);
        Assert.Contains("[钢琴] v0.1.3 已加载", log);
        string cfg = File.ReadAllText(Path.Combine(config, "brametia.SimplePiano.cfg"));
        foreach (string line in new[] { "[钢琴]", "开关键 = LeftBracket", "使用原版RPC（全员可听） = True", "同时本地播放（2D） = False",
            "音量 = 0.8", "基音MIDI_0号键 = 48", "钢琴位置跟随演奏者 = True", "跟随深度(米) = 1.2", "固定在卡车 = True",
            "显示钢琴模型 = True", "乐器 = 钢琴", "[钢琴界面]", "面板坐标 = -1,-1", "钢琴偏移 = 0,0", "钢琴面板X = -1",
            "钢琴面板Y = -1", "[钢琴调试]", "详细日志 = False" })
            Assert.Contains(line, cfg);
    }

    [Fact]
    public void Migration_CopiesTheOldConfigAndSongsWithoutOverwriting()
    {
        string config = Config();
        File.WriteAllText(Path.Combine(config, "brametia.PianoSimple.cfg"), "[钢琴]\n乐器 = 吉他\n");
        string oldSongs = Directory.CreateDirectory(Path.Combine(config, "PianoSimple", "Songs")).FullName;
        string newSongs = SongFolder(config);
        File.WriteAllText(Path.Combine(oldSongs, "a.txt"), "0 C4\n");
        File.WriteAllText(Path.Combine(oldSongs, "b.txt"), "0 C4\n");
        File.WriteAllText(Path.Combine(newSongs, "b.txt"), "0 E4\n");

        // Old files are copied only where new ones are missing: a.txt arrives, the existing b.txt
        // keeps E4, and the guitar setting carries over.
        string log = RunIn(config, "", "[", "screen");
        Assert.Contains("[钢琴] 已从旧版 PianoSimple 迁移配置/曲目", log);
        Assert.Contains("[钢琴] 已加载曲目 2 首（a …）", log);
        Assert.Equal("0 C4\n", File.ReadAllText(Path.Combine(newSongs, "a.txt")));
        Assert.Equal("0 E4\n", File.ReadAllText(Path.Combine(newSongs, "b.txt")));
        Assert.Contains("Button 乐器: 吉他", After(log, "screen"));

        // an existing new .cfg is kept
        File.WriteAllText(Path.Combine(config, "brametia.PianoSimple.cfg"), "[钢琴]\n乐器 = 竖琴\n");
        RunIn(config, "");
        Assert.Contains("乐器 = 吉他", File.ReadAllText(Path.Combine(config, "brametia.SimplePiano.cfg")));
    }

    [Fact]
    public void Panel_OpensOnlyInALevelAndTakesTheCursor()
    {
        // Outside a level "[" only logs a refusal. Inside one it opens the panel, disabling player
        // input and freeing the cursor, until the third "[" closes it and locks the cursor again.
        string log = Run("", "level none", "[", "level Level - Arctic", "[", "input d", "[", "input d");
        Assert.Contains("[钢琴] 只能在关卡里打开钢琴", After(log, "["));
        Assert.DoesNotContain("面板 打开", After(log, "["));
        Assert.Contains("[钢琴] 面板 打开", After(log, "[", 1));
        Assert.Contains("player input disabled=True; cursor None visible, unlockTimer -1234", After(log, "input d"));
        Assert.Contains("[钢琴] 面板 关闭", After(log, "[", 2));
        Assert.Contains("cursor Locked hidden", After(log, "input d", 1));
    }

    [Fact]
    public void GameInput_ReadsNothingWhileThePanelIsOpen()
    {
        // While the panel is open, the patched getters report no key and zero movement; they read
        // normally again once it closes.
        string log = Run("", "input d", "[", "input d", "[", "input d");
        Assert.Contains("KeyDown(D)=True GetMovementX=1 GetMovement=(1.0, 0.0)", After(log, "input d"));
        Assert.Contains("KeyDown(D)=False GetMovementX=0 GetMovement=(0.0, 0.0)", After(log, "input d", 1));
        Assert.Contains("KeyDown(D)=True GetMovementX=1 GetMovement=(1.0, 0.0)", After(log, "input d", 2));
    }

    [Fact]
    public void OtherModsHotkeys_AreSkippedWhileThePanelIsOpen()
    {
        // One legacy Input caller is patched, so the map hotkey is skipped only while the panel is
        // open.
        string log = Run("", "m", "[", "m", "[", "m");
        Assert.Contains("[钢琴] 旧版 Input 调用方拦截 1 个方法", log);
        Assert.Contains("map toggled: shown", After(log, "m"));
        Assert.DoesNotContain("map toggled", After(log, "m", 1));
        Assert.Contains("map toggled: hidden", After(log, "m", 2));
    }

    [Fact]
    public void Unload_UnhooksThePhotonEvents()
    {
        // The Photon event handler must be removed before the host quits.
        string log = Run("");
        Assert.Contains("[Photon] EventReceived handler removed\n[Host] quit", log);
    }
}
