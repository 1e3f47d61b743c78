/*
 * A BepInEx plugin that lets a player play a game instrument object from the keyboard or from song
 * files, and that spreads the notes across a Photon room. Update keeps an invisible instrument
 * spawned: the host spawns a tagged networked copy, and clients find that copy or fall back to a
 * local ghost. It also patches input readers and retries registering a draw callback with an
 * external panel. OnGUI turns key presses into MIDI notes, and PlayNote maps each MIDI number to
 * the instrument's key index, then sounds it through the vanilla RPC, through PlayKey, or through
 * a 2D fallback source. Clients relay notes to the host through a Photon event and the host
 * re-broadcasts them, while static fields hold all shared state, including the PanelOpen flag that
 * the input prefixes read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SimplePiano
{
    /// <summary>
    /// Plugin GUID and version; the same GUID is used as the Harmony id and as the key passed when
    /// registering the panel drawer.
    /// </summary>
    [BepInPlugin("brametia.SimplePiano", "Simple Piano", "0.1.3")]
    public class Plugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Records that the Photon EventReceived handler was added, so OnDestroy removes it only in
        /// that case.
        /// </summary>
        static bool _eventHooked;
        /// <summary>
        /// The one switch shared with InputPrefixes: OnGUI toggles it, EnsureSceneOk forces it
        /// false, and Update reads it every frame to lock player input and free the cursor.
        /// </summary>
        internal static bool PanelOpen;
        /// <summary>
        /// Live plugin instance, needed by static code to start coroutines and to save Config.
        /// </summary>
        static Plugin _inst;
        /// <summary>
        /// Becomes true once the external panel accepted PanelDrawer; until then OnGUI draws the
        /// panel itself.
        /// </summary>
        static bool _drawerRegistered;

        /// <summary>
        /// Song list from Songs.LoadAll, replaced whole on each rescan; _songIndex points into it
        /// and is reset to 0 on each rescan.
        /// </summary>
        static List<Song> _songs = new List<Song>();
        static int _songIndex;
        /// <summary>
        /// Serves as both the playing flag and the stop signal: PlaySong checks it every frame and
        /// ends as soon as anything sets it false.
        /// </summary>
        static bool _songPlaying;
        static string _songPlayingName;

        /// <summary>
        /// Config entries bound in Awake; most reads check for null and fall back to a hard-coded
        /// default if binding has not happened.
        /// </summary>
        static ConfigEntry<KeyboardShortcut> _toggleKey;
        static ConfigEntry<bool> _useVanillaRpc;
        static ConfigEntry<bool> _localAlways;
        static ConfigEntry<float> _volume;
        static ConfigEntry<int> _startMidi;
        static ConfigEntry<bool> _verbose;
        static ConfigEntry<bool> _syncToPlayer;
        /// <summary>
        /// Top-left of the keyboard when it is drawn through the external panel; a negative value
        /// means automatic placement, and dragging in edit mode writes both.
        /// </summary>
        static ConfigEntry<float> _kbX;
        static ConfigEntry<float> _kbY;
        static ConfigEntry<bool> _pianoInTruck;
        static ConfigEntry<bool> _showModel;
        static ConfigEntry<string> _instrument;
        static ConfigEntry<float> _followDepth;
        /// <summary>
        /// Holds the self-drawn panel's corner as the text "x,y", parsed once by LoadUiPos.
        /// </summary>
        static ConfigEntry<string> _uiPosSaved;
        static ConfigEntry<string> _uiOffSaved;

        /// <summary>
        /// The spawned instrument and its cached components; RefreshPiano and RespawnPianoAtPlayer
        /// clear them together, so EnsurePiano sees _piano == null and spawns again.
        /// </summary>
        static GameObject _piano;
        static MusicalValuableLogic _logic;
        static PhotonView _pianoView;
        static PhysGrabObject _grab;
        /// <summary>
        /// Key count read from the instrument logic; PlayNote and PlayByIndexRaw refuse to play
        /// while it is 0.
        /// </summary>
        static int _keyCount;
        /// <summary>
        /// Shifts the playable window in 12-semitone steps; HandlePlayKey and PlaySong keep it
        /// within 0..6.
        /// </summary>
        static int _octave;
        /// <summary>
        /// Throttles EnsurePiano to one check every 2 seconds; setting it to 0 makes the next
        /// Update check at once.
        /// </summary>
        static float _nextEnsureAt;
        /// <summary>
        /// _spawnFailLogged, _rpcFailLogged and _grabFailLogged each let their warning appear once,
        /// and none of them is ever reset.
        /// </summary>
        static bool _spawnFailLogged;
        static bool _rpcFailLogged;
        static bool _grabFailLogged;
        static bool _nonHostWarned;
        /// <summary>
        /// Tells MovePianoToPlayer that the truck position was already set; it is cleared on each
        /// spawn and on each instrument change.
        /// </summary>
        static bool _pianoPlaced;
        static bool _nonHostLocalLogged;
        static bool _sceneWarned;
        static bool _vramLogged;
        /// <summary>
        /// Edit-mode drag state: _kbDragStart is the mouse position at the press and _kbDragOrigin
        /// the keyboard's top-left at that moment, so a new position is the origin plus the mouse
        /// delta.
        /// </summary>
        static bool _kbDragging;
        static Vector2 _kbDragStart;
        static Vector2 _kbDragOrigin;
        /// <summary>
        /// Counts sounded notes and also caps several log lines: range and index errors while it is
        /// under 5, note logs for the first 10 and then every 15th.
        /// </summary>
        static int _played;
        /// <summary>
        /// Caps the raw key logging in OnGUI to the first 30 presses.
        /// </summary>
        static int _seenKeys;
        static int _notReadyLogged;
        /// <summary>
        /// PlayKey is looked up by reflection once and cached; _playKeyErrLogged limits its failure
        /// warning to one.
        /// </summary>
        static MethodInfo _playKeyMethod;
        static bool _playKeyErrLogged;
        /// <summary>
        /// 2D AudioSource used by PlayLocal, created on first use.
        /// </summary>
        static AudioSource _localAudio;

        /// <summary>
        /// PianoBaseMidi (48, which NoteName shows as C3) is semitone 0 of every mapping below, and
        /// PianoMaxMidi is the highest MIDI number PlayNote accepts.
        /// </summary>
        const int PianoBaseMidi = 48;
        const int PianoMaxMidi = 121;

        /// <summary>
        /// Cursor visibility and lock mode saved by EnterUiMode and restored by ExitUiMode;
        /// _cursorStateSaved stops a second EnterUiMode from overwriting the first saved state.
        /// </summary>
        static bool _prevCursorVisible;
        static CursorLockMode _prevCursorLock;
        static bool _cursorStateSaved;
        /// <summary>
        /// Corner of the self-drawn panel loaded from config; if either coordinate is negative, the
        /// panel is placed automatically.
        /// </summary>
        static float _uiX = -1f;
        static float _uiY = -1f;
        static float _uiOffX;
        static float _uiOffY;
        static bool _uiPosLoaded;
        /// <summary>
        /// Cached reflection handle for CursorManager's unlockTimer field, found on the first
        /// UnlockCursor call.
        /// </summary>
        static FieldInfo _cursorUnlockTimerField;
        static float _nextWaitLogAt;
        static bool _spawnWaitLogged;
        /// <summary>
        /// Marks when the level became ready; a client waits 6 seconds from this moment before
        /// spawning a local ghost.
        /// </summary>
        static float _joinSeenAt;
        /// <summary>
        /// 1x1 white texture created on demand; every colored rectangle is this texture tinted by
        /// GUI.color.
        /// </summary>
        static Texture2D _white;

        /// <summary>
        /// musicKeys (public) holds the per-key Sound list and numberOfKeys (non-public) is the
        /// fallback count. Either handle is null if the field is absent, and every reader checks
        /// for that.
        /// </summary>
        static readonly FieldInfo _keysField = typeof(MusicalValuableLogic).GetField("musicKeys");
        static readonly FieldInfo _countField = typeof(MusicalValuableLogic).GetField("numberOfKeys", BindingFlags.Instance | BindingFlags.NonPublic);

        // 乐器：名称 / 预制体路径 / 每八度键数 / 八度数
        static readonly string[] InstrNames = new string[] { "钢琴", "吉他", "竖琴", "班卓" };
        /// <summary>
        /// The four instrument arrays are parallel: index i in InstrNames, InstrPaths, InstrKeys
        /// and InstrOctaves describes one instrument, and InstrIndex selects the row. Keys times
        /// octaves gives each index limit: 108, 48, 75 and 32.
        /// </summary>
        static readonly string[] InstrPaths = new string[] { "Valuables/05 Wide/Valuable Manor Piano", "Valuables/04 Big/Valuable Arctic Guitar", "Valuables/06 Tall/Valuable Manor Harp", "Valuables/04 Big/Valuable Desert Banjo" };
        static readonly int[] InstrKeys = new int[] { 18, 12, 15, 8 };
        static readonly int[] InstrOctaves = new int[] { 6, 4, 5, 4 };

        // 键盘行 → 相对半音
        static readonly string WhiteRowZ = "zxcvbnm";
        /// <summary>
        /// Each row string pairs character i with semitone i above the window base. The Z row spans
        /// the first octave, the A row starts one octave up, and the Q row starts two octaves up,
        /// so its first two semitones (24, 26) repeat the A row's K and L.
        /// </summary>
        static readonly int[] WhiteSemiZ = new int[] { 0, 2, 4, 5, 7, 9, 11 };
        static readonly string WhiteRowA = "asdfghjkl";
        static readonly int[] WhiteSemiA = new int[] { 12, 14, 16, 17, 19, 21, 23, 24, 26 };
        static readonly string WhiteRowQ = "qwertyuiop";
        static readonly int[] WhiteSemiQ = new int[] { 24, 26, 28, 29, 31, 33, 35, 36, 38, 40 };
        static readonly string BlackRow = "12345678";
        /// <summary>
        /// The number keys carry semitones 25 to 41 above the window base.
        /// </summary>
        static readonly int[] BlackSemi = new int[] { 25, 27, 30, 32, 34, 37, 39, 41 };
        /// <summary>
        /// Indexed by pitch class, that is MIDI mod 12.
        /// </summary>
        static readonly string[] NoteNames = new string[] { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

        /// <summary>
        /// Maps a MIDI note to where its key or cell was drawn this frame; the guitar and harp
        /// boards fill it, and DrawKeyboard clears it on every pass.
        /// </summary>
        static readonly Dictionary<int, Rect> _fxRects = new Dictionary<int, Rect>();
        /// <summary>
        /// Maps a MIDI note to the time it was hit and a random color; FxHit writes an entry, and
        /// DrawFx removes it when it is drawn more than 0.9 s after the hit.
        /// </summary>
        static readonly Dictionary<int, KeyValuePair<float, Color>> _fx = new Dictionary<int, KeyValuePair<float, Color>>();
        /// <summary>
        /// Semitone of each of the 7 white keys in an octave, C through B.
        /// </summary>
        static readonly int[] WhiteOffsets = new int[] { 0, 2, 4, 5, 7, 9, 11 };
        static readonly string[] GuitarStrings = new string[] { "E", "A", "D", "G", "B", "e" };

        // 事件码：客机→房主。客机本地直接发声，并发这个事件给房主，由房主用原版 RPC 广播。
        internal static readonly byte NoteEventCode = 180;
        // 事件码：房主→所有客机（事件码与客户端→房主 NoteEventCode 分开，避免同一事件在房主端进过滤逻辑形成回环）
        internal static readonly byte HostNoteEventCode = 185;
        // 房主联网生成的琴带上这个标记（InstantiationData），客机据此认出它，不会把关卡里的乐器当成它
        internal static readonly string HostPianoTag = "SimplePiano";

        /// <summary>
        /// Read-only access to the last note a client sounded from the host's relay, and to when it
        /// played.
        /// </summary>
        internal static int LastLocalIdx { get { return _lastLocalIdx; } }
        internal static float LastLocalAt { get { return _lastLocalAt; } }

        // 旧版插件名为 PianoSimple：把它的配置和曲目复制到新位置（已存在的不覆盖）
        static void MigrateOldConfig()
        {
            // Copies never overwrite: the config file is copied only when no new one exists, and
            // each song file only when its target name is free. Any IO error ends the migration
            // with a single warning.
            try
            {
                string cfgDir = Paths.ConfigPath;
                string newCfg = Path.Combine(cfgDir, "brametia.SimplePiano.cfg");
                string oldCfg = Path.Combine(cfgDir, "brametia.PianoSimple.cfg");
                bool migrated = false;
                if (!File.Exists(newCfg) && File.Exists(oldCfg))
                {
                    File.Copy(oldCfg, newCfg, false);
                    migrated = true;
                }
                string oldSongs = Path.Combine(cfgDir, "PianoSimple", "Songs");
                string newSongs = Path.Combine(cfgDir, "SimplePiano", "Songs");
                // Songs are merged file by file, so a folder that already has some songs keeps
                // them and only gains the missing names.
                if (Directory.Exists(oldSongs))
                {
                    Directory.CreateDirectory(newSongs);
                    foreach (string file in Directory.GetFiles(oldSongs))
                    {
                        string dst = Path.Combine(newSongs, Path.GetFileName(file));
                        if (!File.Exists(dst))
                        {
                            File.Copy(file, dst, false);
                            migrated = true;
                        }
                    }
                }
                // migrated is set only by an actual copy, so an install that was already migrated
                // logs nothing.
                if (migrated && Log != null) Log.LogInfo("[钢琴] 已从旧版 PianoSimple 迁移配置/曲目");
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogWarning("[钢琴] 迁移旧配置失败: " + e.Message);
            }
        }

        /// <summary>
        /// Order matters here: migration runs before songs load and config is bound, the Photon
        /// hook is added before any note can arrive, and the drawer is registered after the config
        /// entries PanelDrawer reads exist.
        /// </summary>
        void Awake()
        {
            Log = base.Logger;
            MigrateOldConfig();   // 先迁移旧版配置/曲目，再加载配置和曲目
            _inst = this;

            // 监听音符事件（房主收客机转发，客机收房主广播）
            try
            {
                // Subscribes to every Photon event, and OnPhotonEvent filters by event code. If
                // this throws, _eventHooked stays false and notes are neither relayed nor
                // received.
                PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;
                _eventHooked = true;
                // 记录起始时刻（用于判断客机多久没找到房主的钢琴）
                _joinSeenAt = Time.unscaledTime;
            }
            catch { }

            try
            {
                _songs = Songs.LoadAll();
                // _songIndex is static; moving it back to 0 when the list is shorter keeps
                // _songs[_songIndex] valid.
                if (_songIndex >= _songs.Count) _songIndex = 0;
                Log.LogInfo("[钢琴] 曲目目录: " + Songs.FolderPath);
                Log.LogInfo("[钢琴] 已加载曲目 " + _songs.Count + " 首"
                            + (_songs.Count > 0 ? "（" + _songs[0].Name + (_songs.Count > 1 ? " …" : "") + "）" : "：把 .mid 或 .txt 放进该目录"));
            }
            catch { }

            // OnGUI compares only this shortcut's MainKey; its modifiers are not checked.
            _toggleKey = Config.Bind("钢琴", "开关键", new KeyboardShortcut(KeyCode.LeftBracket), "打开/关闭钢琴面板。");
            _useVanillaRpc = Config.Bind("钢琴", "使用原版RPC（全员可听）", true, "调用原版钢琴 RPC，所有玩家按原版逻辑发声。");
            _localAlways = Config.Bind("钢琴", "同时本地播放（2D）", false, "额外在本机用 2D 音源播放一遍：听不到声音时打开，用来判断是音源问题还是 RPC 问题。");
            _volume = Config.Bind("钢琴", "音量", 0.8f, new ConfigDescription("本地播放音量。", new AcceptableValueRange<float>(0.05f, 1.5f)));
            _startMidi = Config.Bind("钢琴", "基音MIDI_0号键", PianoBaseMidi, new ConfigDescription(
                "0 号键的 MIDI 音高（默认 48=C3）。整体偏高/偏低就调它，每差 12 差一个八度。",
                new AcceptableValueRange<int>(0, 60)));
            // When this is off, MovePianoToPlayer returns at once and the instrument stays at its
            // spawn point.
            _syncToPlayer = Config.Bind("钢琴", "钢琴位置跟随演奏者", true, "开启后钢琴会移到演奏者身边（否则声音在生成点 -4000 米，别人听不到）。客机端会通过原版位移同步收到同样的位置。");
            _followDepth = Config.Bind("钢琴", "跟随深度(米)", 1.2f, new ConfigDescription("钢琴放在演奏者下方多少米（藏在楼板下，减少别人看见）。", new AcceptableValueRange<float>(0.2f, 5f)));
            _uiPosSaved = Config.Bind("钢琴界面", "面板坐标", "-1,-1", "钢琴面板左上角坐标（X,Y），-1 表示自动放在屏幕下方居中。拖动后自动保存。");
            _uiOffSaved = Config.Bind("钢琴界面", "钢琴偏移", "0,0", "钢琴面板相对位置偏移（X,Y），F3 拖动模式里拖完自动保存。");
            _kbX = Config.Bind("钢琴界面", "钢琴面板X", -1f, "钢琴面板左上角 X 坐标；-1 表示自动（屏幕下方居中）。不再随 MoreUIPanel 面板移动。");
            _kbY = Config.Bind("钢琴界面", "钢琴面板Y", -1f, "钢琴面板左上角 Y 坐标；-1 表示自动。");
            // In truck mode MovePianoToPlayer places the instrument once per spawn, and
            // PlayByIndexRaw leaves the sound source there.
            _pianoInTruck = Config.Bind("钢琴", "固定在卡车", true, "开启后隐形钢琴固定在卡车位置（不跟着演奏者跑），适合在卡车里弹。");
            _showModel = Config.Bind("钢琴", "显示钢琴模型", true, "是否显示卡车里的钢琴本体（有模型但不能碰/不能搬）。显存紧张时建议关闭。");
            // Stored as the display name; InstrIndex matches it exactly against InstrNames.
            _instrument = Config.Bind("钢琴", "乐器", "钢琴", "选择乐器：钢琴 / 吉他 / 竖琴 / 班卓（切换后自动重新生成）。");
            _verbose = Config.Bind("钢琴调试", "详细日志", false, "输出调试信息。");

            try
            {
                // One Harmony instance, kept in _harmony, serves the attribute patches in this
                // assembly, the reflective patches below, and the later ones added by
                // LazyCallerRescan.
                _harmony = new Harmony("brametia.SimplePiano");
                _harmony.PatchAll(Assembly.GetExecutingAssembly());
                // 面板打开时让 InputManager 的取值方法返回"无输入"，角色不会跟着演奏键移动
                int iCount = PatchInputManager(_harmony);
                Log.LogInfo("[钢琴] InputManager 已拦截 " + iCount + " 个取值方法（面板打开时全部返回中值）");
                // 不给 UnityEngine.Input 打全局补丁，只拦直接读它的其它模组方法
                Log.LogInfo("[钢琴] 跳过全局 Input 拦截（只按调用方拦，避免影响面板拖动/其它 UI 模组）");
                // Callers found now are patched at once; mods that load later are caught by
                // LazyCallerRescan.
                int callerCount = PatchCallersOfLegacyInput(_harmony);
                Log.LogInfo("[钢琴] 旧版 Input 调用方拦截 " + callerCount + " 个方法（用于屏蔽 Fly/小地图 等模组快捷键）");
            }
            catch (Exception e) { Log.LogWarning("[钢琴] 输入拦截补丁失败: " + e.Message); }

            Logger.LogInfo("[钢琴] v0.1.3 已加载");

            TryRegisterDrawer();   // 立即试一次；不成功由 Update 定时重试
            LoadUiPos();           // 读上次保存的面板位置
            LoadUiOff();           // 读上次保存的钢琴偏移
        }

        // 调试日志开关
        static void V(string s) { if (_verbose != null && _verbose.Value && Log != null) Log.LogDebug(s); }

        // 基音 MIDI（可配置：设置里[0]的 MIDI 值）
        static int BaseMidi { get { return _startMidi != null ? _startMidi.Value : PianoBaseMidi; } }

        // 自绘面板的左上角：有保存的坐标就用，否则放在屏幕下方居中
        static void GetUiOrigin(float w, float h, out float x, out float y)
        {
            // Both saved coordinates must be non-negative. Otherwise the panel is centered
            // horizontally and set 96 px above the bottom: for example a 1920x1080 screen with
            // w=900 and h=150 gives (510, 834).
            if (_uiX >= 0f && _uiY >= 0f) { x = _uiX; y = _uiY; return; }
            x = (Screen.width - w) * 0.5f;
            y = Screen.height - h - 96f;
        }

        /// <summary>
        /// Parses "x,y" once per session. Empty text, any number of parts other than two, or a
        /// non-number leaves _uiX/_uiY at -1, which means automatic placement.
        /// </summary>
        static void LoadUiPos()
        {
            try
            {
                if (_uiPosSaved == null || _uiPosLoaded) return;
                _uiPosLoaded = true;
                string s = _uiPosSaved.Value;
                if (string.IsNullOrEmpty(s)) return;
                string[] parts = s.Split(',');
                if (parts.Length != 2) return;
                float x, y;
                if (float.TryParse(parts[0], out x) && float.TryParse(parts[1], out y)) { _uiX = x; _uiY = y; }
            }
            catch { }
        }

        static void LoadUiOff()
        {
            try
            {
                if (_uiOffSaved == null) return;
                string s = _uiOffSaved.Value;
                if (string.IsNullOrEmpty(s)) return;
                string[] parts = s.Split(',');
                if (parts.Length != 2) return;
                float x, y;
                if (float.TryParse(parts[0], out x) && float.TryParse(parts[1], out y)) { _uiOffX = x; _uiOffY = y; }
            }
            catch { }
        }

        static void SaveUiOff()
        {
            try { if (_uiOffSaved != null) _uiOffSaved.Value = _uiOffX.ToString("F0") + "," + _uiOffY.ToString("F0"); } catch { }
        }

        static void SaveUiPos()
        {
            try { if (_uiPosSaved != null) _uiPosSaved.Value = _uiX.ToString("F0") + "," + _uiY.ToString("F0"); } catch { }
        }

        // 打开面板：记下原来的光标状态，然后解锁并显示光标
        static void EnterUiMode()
        {
            try
            {
                // Saving only when nothing is saved yet keeps the state from before the panel
                // first opened, even if the game changed the cursor since.
                if (!_cursorStateSaved)
                {
                    _prevCursorVisible = Cursor.visible;
                    _prevCursorLock = Cursor.lockState;
                    _cursorStateSaved = true;
                }
                UnlockCursor();
            }
            catch { }
        }

        /// <summary>
        /// Restores only if EnterUiMode saved something, then clears the flag so the next open
        /// saves afresh.
        /// </summary>
        static void ExitUiMode()
        {
            try
            {
                if (_cursorStateSaved)
                {
                    Cursor.visible = _prevCursorVisible;
                    Cursor.lockState = _prevCursorLock;
                    _cursorStateSaved = false;
                }
            }
            catch { }
        }

        // 每帧强制解锁：游戏自己的 CursorManager 会把鼠标重新锁住
        static void UnlockCursor()
        {
            try
            {
                // Writes only when a value differs, so calling this every frame does not reassign
                // cursor state that is already right.
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
                if (!Cursor.visible) Cursor.visible = true;
            }
            catch { }

            // 把游戏的 unlockTimer 写成很大的负数，防止它重新上锁
            try
            {
                CursorManager cm = CursorManager.instance;
                if (cm != null)
                {
                    // Public and NonPublic flags together find the field whatever its visibility;
                    // if it is absent the timer write is skipped, but the cursor unlock above
                    // still happens.
                    if (_cursorUnlockTimerField == null)
                        _cursorUnlockTimerField = typeof(CursorManager).GetField("unlockTimer",
                            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    if (_cursorUnlockTimerField != null)
                        _cursorUnlockTimerField.SetValue(cm, -1234f);
                }
            }
            catch { }
        }

        // 告诉游戏“这一帧别读玩家输入”（面板打开时不让角色动）
        static void DisablePlayerInput()
        {
            // Update calls this every frame the panel is open, passing 0.25 s each time.
            try
            {
                PlayerController pc = PlayerController.instance;
                if (pc != null) pc.InputDisable(0.25f);
            }
            catch { }
        }

        /// <summary>
        /// Per-frame order: the rescan and the drawer retry are time-gated; EnsureSceneOk may close
        /// the panel before the input lock below reads PanelOpen; EnsurePiano runs last and is
        /// gated to every 2 s. Each step has its own try, so one failure does not stop the others.
        /// </summary>
        void Update()
        {
            // 其它模组可能晚于本模组装载：定时补扫一次旧版 Input 调用方
            try { LazyCallerRescan(); } catch { }
            // 寻找/重试 MoreUIPanel 绘制函数
            try { RetryDrawerRegister(); } catch { }
            // 离开关卡时自动关闭面板
            try { EnsureSceneOk(); } catch { }
            if (PanelOpen)
            {
                // 面板打开时锁住角色输入，保持光标可用
                DisablePlayerInput();
                UnlockCursor();
            }
            try { EnsurePiano(); }
            catch (Exception e) { V("Update: " + e.Message); }
        }

        // =================================================================
        // 屏蔽其它模组的快捷键（Fly / 小地图）
        // -----------------------------------------------------------------
        // 这些模组直接用 UnityEngine.Input.GetKey* / GetMouseButton* 读键盘，拦 InputManager 拦不住。
        // 这里只扫描名字含 REPOFly / Minimap 的程序集，找出 IL 里直接 call/callvirt 这些方法的方法体，
        // 给它们挂 InputPrefixes.SkipPrefix：面板打开时整个跳过，关闭时照常运行。
        // =================================================================
        static int PatchCallersOfLegacyInput(Harmony harmony)
        {
            // Returns how many methods got SkipPrefix in this pass. The name filter runs first, so
            // an assembly whose name lacks both fragments is skipped before its types are loaded.
            int count = 0;
            try
            {
                MethodInfo prefix = typeof(InputPrefixes).GetMethod("SkipPrefix",
                    BindingFlags.Static | BindingFlags.Public);

                Type inputType = typeof(UnityEngine.Input);
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string an = asm.GetName().Name;
                    // 只扫描 Fly / 小地图模组（跳过 Unity/System/Photon/BepInEx 等）
                    if (an.IndexOf("REPOFly", StringComparison.OrdinalIgnoreCase) < 0
                        && an.IndexOf("Minimap", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // A second filter drops framework assemblies even when their names happen to
                    // contain one of the fragments.
                    if (an.StartsWith("UnityEngine") || an.StartsWith("System") || an.StartsWith("Photon")
                        || an.StartsWith("BepInEx") || an.StartsWith("0Harmony") || an.StartsWith("MonoMod")) continue;

                    Type[] types;
                    // GetTypes can throw on an assembly whose dependencies fail to load; such an
                    // assembly is skipped whole.
                    try { types = asm.GetTypes(); } catch { continue; }

                    foreach (Type t in types)
                    {
                        // Open generic types and generic method definitions cannot be patched
                        // directly, so they are left out.
                        if (t == null || t.ContainsGenericParameters) continue;
                        MethodInfo[] ms;
                        try
                        {
                            ms = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                        }
                        catch { continue; }

                        foreach (MethodInfo m in ms)
                        {
                            if (m == null || m.IsAbstract || m.IsGenericMethodDefinition) continue;
                            MethodBody body;
                            try { body = m.GetMethodBody(); } catch { body = null; }
                            if (body == null) continue;
                            byte[] il;
                            try { il = body.GetILAsByteArray(); } catch { il = null; }
                            // A body shorter than 5 bytes cannot hold a call opcode plus its
                            // 4-byte token.
                            if (il == null || il.Length < 5) continue;

                            // 扫描 IL：找 call / callvirt 指向 Input 的取值方法
                            bool hitsInput = false;
                            // The loop steps one byte at a time instead of decoding instructions,
                            // so an operand byte equal to 0x28 or 0x6F is also tried as an opcode.
                            // A token that does not resolve to a method either throws or points
                            // elsewhere, and is skipped. The condition idx + 4 < Length guarantees
                            // that the 4 token bytes exist.
                            for (int idx = 0; idx + 4 < il.Length; idx++)
                            {
                                byte op = il[idx];
                                if (op != 0x28 /*call*/ && op != 0x6F /*callvirt*/) continue;
                                // The 4 bytes after call/callvirt are a metadata token, resolved
                                // against the calling method's own module.
                                int tok = BitConverter.ToInt32(il, idx + 1);
                                MethodBase callee = null;
                                try { callee = m.Module.ResolveMethod(tok, null, null); } catch { }
                                if (callee == null) continue;
                                // Only calls declared on UnityEngine.Input count, and only the six
                                // key and button readers; axis reads do not cause a patch.
                                if (callee.DeclaringType != inputType) continue;
                                // 按键 / 鼠标按钮的取值方法
                                string n = callee.Name;
                                if (n == "GetKey" || n == "GetKeyDown" || n == "GetKeyUp"
                                    || n == "GetMouseButton" || n == "GetMouseButtonDown" || n == "GetMouseButtonUp")
                                {
                                    hitsInput = true;
                                    V("拦调用方: " + t.FullName + "." + m.Name + " → Input." + n);
                                    // One hit is enough to patch the method, so the scan of this
                                    // body stops here.
                                    break;
                                }
                            }
                            if (!hitsInput) continue;

                            // SkipPrefix skips the whole method while the panel is open, not just
                            // its key read.
                            try { harmony.Patch(m, prefix: new HarmonyMethod(prefix)); count++; }
                            catch
                            {
                                // 无法补丁的方法直接跳过
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("[钢琴] 调用方拦截异常: " + e.Message); }
            return count;
        }

        // 直接给 UnityEngine.Input 的取值方法打补丁（当前未启用）
        static int PatchLegacyInput(Harmony harmony)
        {
            int count = 0;
            MethodInfo boolPrefix = typeof(InputPrefixes).GetMethod("BoolPrefix", BindingFlags.Static | BindingFlags.Public);
            MethodInfo floatPrefix = typeof(InputPrefixes).GetMethod("FloatPrefix", BindingFlags.Static | BindingFlags.Public);
            MethodInfo propPrefix = typeof(InputPrefixes).GetMethod("PropertyBoolPrefix", BindingFlags.Static | BindingFlags.Public);
            foreach (MethodInfo m in typeof(UnityEngine.Input).GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                string n = m.Name;
                if (n != "GetKey" && n != "GetKeyDown" && n != "GetKeyUp" && n != "GetMouseButton"
                    && n != "GetMouseButtonDown" && n != "GetMouseButtonUp" && n != "GetAxis"
                    && n != "GetAxisRaw" && n != "get_anyKey" && n != "get_anyKeyDown") continue;
                MethodInfo pre = m.ReturnType == typeof(bool) ? (n.StartsWith("get_") ? propPrefix : boolPrefix)
                               : m.ReturnType == typeof(float) ? floatPrefix
                               : null;
                if (pre == null) continue;
                try { harmony.Patch(m, prefix: new HarmonyMethod(pre)); count++; }
                catch (Exception ex)
                {
                    if (count < 3) Log.LogWarning("[钢琴] 旧版 Input 拦截失败 " + n + ": " + ex.GetType().Name);
                }
            }
            return count;
        }

        // =================================================================
        // 拦 InputManager：只取它自己声明的方法（DeclaredOnly），名字与按键/移动/轴相关、
        // 返回 bool / float / Vector2 的都挂前缀；面板打开时返回"无输入"，关闭时不受影响。
        // =================================================================
        static int PatchInputManager(Harmony harmony)
        {
            // The prefix is chosen by return type: a matching method returning bool gets
            // BoolPrefix, float gets FloatPrefix, and Vector2 gets Vector2Prefix, while any other
            // return type is left alone. Names containing Setup or Bind are excluded even when
            // they otherwise match.
            int count = 0;
            try
            {
                MethodInfo boolPrefix = typeof(InputPrefixes).GetMethod("BoolPrefix", BindingFlags.Static | BindingFlags.Public);
                MethodInfo floatPrefix = typeof(InputPrefixes).GetMethod("FloatPrefix", BindingFlags.Static | BindingFlags.Public);
                MethodInfo v2Prefix = typeof(InputPrefixes).GetMethod("Vector2Prefix", BindingFlags.Static | BindingFlags.Public);

                foreach (MethodInfo m in typeof(InputManager).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m == null || m.IsAbstract || m.IsGenericMethodDefinition) continue;
                    string n = m.Name;
                    // 按键 / 移动 / 轴相关的全部拦
                    if (!n.StartsWith("Key") && !n.StartsWith("Get") && n.IndexOf("Movement", StringComparison.Ordinal) < 0
                        && n.IndexOf("Move", StringComparison.Ordinal) < 0 && n.IndexOf("Axis", StringComparison.Ordinal) < 0) continue;
                    if (n.IndexOf("Setup", StringComparison.Ordinal) >= 0 || n.IndexOf("Bind", StringComparison.Ordinal) >= 0) continue;
                    MethodInfo pre = m.ReturnType == typeof(bool) ? boolPrefix
                                   : m.ReturnType == typeof(float) ? floatPrefix
                                   : m.ReturnType == typeof(Vector2) ? v2Prefix
                                   : null;
                    if (pre == null) continue;
                    try { harmony.Patch(m, prefix: new HarmonyMethod(pre)); count++; }
                    catch { }
                }
            }
            catch { }
            return count;
        }

        // 直接调用原版 PlayKey 在本机发声
        static bool PlayViaPlayKey(int idx)
        {
            // Returns false when the method or the instrument logic is missing, or when the call
            // throws, and only the first throw is logged. Callers use the result to decide whether
            // a fallback is needed.
            try
            {
                if (_playKeyMethod == null)
                    _playKeyMethod = typeof(MusicalValuableLogic).GetMethod("PlayKey",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_playKeyMethod == null || _logic == null) return false;
                // The arguments are the key index and 0, the same two values the RPC paths pass.
                _playKeyMethod.Invoke(_logic, new object[] { idx, 0 });
                return true;
            }
            catch (Exception e)
            {
                if (!_playKeyErrLogged)
                {
                    _playKeyErrLogged = true;
                    Log.LogWarning("[钢琴] PlayKey 调用失败：" + e.GetType().Name + " " + e.Message);
                }
                return false;
            }
        }
        // 最近一次收到房主广播并在本机发声的键索引与时刻
        internal static int _lastLocalIdx = -1;
        internal static float _lastLocalAt = -99f;

        // 把钢琴搬到卡车或演奏者脚下，让声音从附近发出
        static void MovePianoToPlayer()
        {
            try
            {
                if (_piano == null) return;
                // Does nothing when follow is off. In truck mode the position is computed once per
                // spawn, while in follow mode every call recomputes it from the player.
                if (_syncToPlayer != null && !_syncToPlayer.Value) return;

                bool truck = _pianoInTruck != null && _pianoInTruck.Value;
                if (truck && _pianoPlaced) return;   // 卡车模式只放一次

                Vector3 p;
                if (truck)
                {
                    Vector3 t = Vector3.zero;
                    bool has = false;
                    try
                    {
                        // The truck safety spawn point is preferred and the local player's
                        // position is the fallback; with neither, the instrument stays where it
                        // is.
                        if (TruckSafetySpawnPoint.instance != null) { t = TruckSafetySpawnPoint.instance.transform.position; has = true; }
                    }
                    catch { }
                    if (!has)
                    {
                        PlayerAvatar pa = PlayerAvatar.instance;
                        if (pa != null) { t = pa.transform.position; has = true; }
                    }
                    if (!has) return;
                    p = t + Vector3.up * 0.05f;    // 卡车安全点（找不到就用玩家位置）稍上方
                }
                else
                {
                    PlayerAvatar pa = PlayerAvatar.instance;
                    if (pa == null) return;
                    float depth = _followDepth == null ? 1.2f : _followDepth.Value;
                    // For example, a player at y=10 with the default 1.2 m depth puts the
                    // instrument at y=8.8.
                    p = pa.transform.position + Vector3.down * depth;
                }

                // Within 0.2 m (0.04 squared) the move is skipped but still counts as placed, so
                // small drifts in follow mode neither rewrite the transform nor log.
                if ((_piano.transform.position - p).sqrMagnitude < 0.04f) { _pianoPlaced = true; return; }

                _piano.transform.position = p;
                if (_grab != null) _grab.midPoint = p;   // 信号源要同步过去
                _pianoPlaced = true;
                Log.LogInfo("[钢琴] 钢琴已固定在" + (truck ? "卡车" : "演奏者脚下") + " @" + p.ToString("F1"));
            }
            catch { }
        }

        // 初始位置：玩家脚下；找不到玩家就放到远离地图的地方
        static Vector3 SpawnPos()
        {
            // Returns a point below the local player by the follow depth; with no player, or on
            // any exception, it returns a point 4000 m below the origin.
            try
            {
                PlayerAvatar pa = PlayerAvatar.instance;
                float depth = _followDepth == null ? 1.2f : _followDepth.Value;
                if (pa != null) return pa.transform.position + Vector3.down * depth;
            }
            catch { }
            return new Vector3(0f, -4000f, 0f);
        }

        // F7：删掉当前钢琴，下次检查时重新生成
        static void RespawnPianoAtPlayer()
        {
            try
            {
                if (_piano != null)
                {
                    // An owned networked instance in a room goes through PhotonNetwork.Destroy so
                    // other peers remove it too. Anything else is destroyed locally.
                    if (PhotonNetwork.InRoom && _piano.GetComponent<PhotonView>() != null && _piano.GetComponent<PhotonView>().IsMine)
                        PhotonNetwork.Destroy(_piano);
                    else
                        UnityEngine.Object.Destroy(_piano);
                    // All cached component references are cleared along with the object, so
                    // nothing keeps pointing at a destroyed instrument.
                    _piano = null; _logic = null; _pianoView = null; _grab = null;
                    _keyCount = 0;
                }
                // Zero makes the next Update run EnsurePiano at once instead of waiting out the 2
                // s gate.
                _nextEnsureAt = 0f;
                Log.LogInfo("[钢琴] 已请求在当前位置重新生成钢琴");
            }
            catch (Exception e) { Log.LogWarning("[钢琴] 重新生成失败: " + e.Message); }
        }

        // 每 10 秒补扫一次调用方，最多 6 轮，扫到就停
        static void LazyCallerRescan()
        {
            // Stops for good after the first rescan that patches anything, or after 6 attempts
            // spaced 10 s apart, which is about a minute of unscaled time.
            if (_harmony == null || _callerPatched > 0 || _callerScanTries >= 6) return;
            if (Time.unscaledTime < _nextCallerScanAt) return;
            _nextCallerScanAt = Time.unscaledTime + 10f;
            _callerScanTries++;
            int n = PatchCallersOfLegacyInput(_harmony);
            if (n > 0)
            {
                _callerPatched += n;
                Log.LogInfo("[钢琴] 第 " + _callerScanTries + " 轮扫描：新拦截 " + n + " 个调用方（累计 " + _callerPatched + "）");
            }
        }

        // 当前乐器在 InstrNames 里的序号（找不到按钢琴）
        static int InstrIndex()
        {
            // Compares the config text exactly with InstrNames; an unknown or edited name, or
            // config not yet bound, yields 0, the piano row.
            try
            {
                string name = _instrument != null ? _instrument.Value : "钢琴";
                for (int i = 0; i < InstrNames.Length; i++)
                    if (InstrNames[i] == name) return i;
            }
            catch { }
            return 0;
        }

        static string InstrPath() { return InstrPaths[InstrIndex()]; }

        static int InstrOct() { return InstrOctaves[InstrIndex()]; }

        /// <summary>
        /// For example, piano gives 18 x 6 = 108 indices (0..107) and banjo gives 8 x 4 = 32.
        /// </summary>
        static int InstrKeyLimit() { return InstrKeys[InstrIndex()] * InstrOctaves[InstrIndex()]; }

        // 换乐器：销毁当前的琴，由 EnsurePiano 重新生成
        static void RefreshPiano()
        {
            // A copy owned by this peer in a room is destroyed through PhotonNetwork.Destroy so
            // other peers drop it too; a host copy found by a client, or a local spawn, is
            // destroyed only locally.
            try
            {
                if (_piano != null)
                {
                    if (PhotonNetwork.InRoom && _piano.GetComponent<PhotonView>() != null && _piano.GetComponent<PhotonView>().IsMine)
                        PhotonNetwork.Destroy(_piano);
                    else
                        UnityEngine.Object.Destroy(_piano);
                }
            }
            catch { }
            // Clearing _pianoPlaced lets truck mode place the new instrument, and clearing _fx
            // drops effects left from the old one; the next EnsurePiano pass, at most 2 s later,
            // spawns the new prefab.
            _piano = null; _logic = null; _pianoView = null; _grab = null;
            _pianoPlaced = false;
            _fx.Clear();
        }

        // =================================================================
        // 生成隐形钢琴（只在关卡里，每 2 秒检查一次）
        // 房主：联网生成一台；客机：找房主那台，6 秒还没找到就本地生成一台看不见的；
        // 单人：本地生成。生成后关掉碰撞、抓取和位移同步，按配置隐藏模型。
        // =================================================================
        static void EnsurePiano()
        {
            // The gate is moved forward before any check, so failed or waiting passes also wait 2
            // s before trying again.
            if (Time.unscaledTime < _nextEnsureAt) return;
            _nextEnsureAt = Time.unscaledTime + 2f;
            if (_piano != null) return;

            bool inRoom = PhotonNetwork.InRoom;
            // Each not-ready case resets _joinSeenAt, so a client's 6 s grace period starts
            // counting only once the level is generated.
            if (!PianoSceneAllowed()) { _joinSeenAt = Time.unscaledTime; LogSpawnWait("不在关卡场景（商店/卡车不生成）"); return; }
            if (LevelGenerator.Instance == null) { _joinSeenAt = Time.unscaledTime; LogSpawnWait("LevelGenerator 为空"); return; }
            if (!LevelGenerator.Instance.Generated) { _joinSeenAt = Time.unscaledTime; LogSpawnWait("关卡还在生成"); return; }

            try
            {
                Vector3 pos = SpawnPos();
                // Host: one networked instance carrying HostPianoTag as its instantiation data,
                // which lets clients tell it apart from level loot.
                if (inRoom && PhotonNetwork.IsMasterClient)
                {
                    _piano = PhotonNetwork.Instantiate(InstrPath(), pos, Quaternion.identity, 0, new object[] { HostPianoTag });
                }
                else if (inRoom)
                {
                    // Client: scans every MusicalValuableLogic in the scene for the tagged
                    // networked one.
                    MusicalValuableLogic[] found = UnityEngine.Object.FindObjectsOfType<MusicalValuableLogic>();
                    for (int i = 0; i < found.Length; i++)
                    {
                        if (found[i] == null) continue;
                        PhotonView view = found[i].GetComponent<PhotonView>();
                        // ViewID 0 marks a view without a network ID. Only a networked instance that
                        // carries the host's tag is taken to be the host's; a level's loot has none.
                        if (view != null && view.ViewID != 0 && view.InstantiationData != null
                            && view.InstantiationData.Length > 0 && HostPianoTag.Equals(view.InstantiationData[0]))
                        {
                            _piano = found[i].gameObject;
                            break;
                        }
                    }
                    if (_piano != null)
                    {
                        PhotonView hostView = _piano.GetComponent<PhotonView>();
                        Log.LogInfo("[钢琴] 客机已找到房主的钢琴 ViewID=" + (hostView != null ? hostView.ViewID : 0));
                    }
                    else if (Time.unscaledTime - _joinSeenAt > 6f)
                    {
                        // After 6 s without the host's copy, the prefab is instantiated locally
                        // with all renderers off. It has no network ID, so later notes go through
                        // PlayKey instead of the RPC.
                        GameObject prefab = Resources.Load<GameObject>(InstrPath());
                        if (prefab != null)
                        {
                            _piano = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                            if (_piano != null)
                            {
                                _piano.name = "SimplePiano_ClientGhost";
                                foreach (Renderer r in _piano.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                                Log.LogInfo("[钢琴] 未找到房主的钢琴，已生成本地幽灵琴（仅本地发声）");
                            }
                        }
                    }
                    else return;
                }
                else
                {
                    // Offline: a plain local instance. A missing prefab is warned about once and
                    // tried again on every pass.
                    GameObject prefab = Resources.Load<GameObject>(InstrPath());
                    if (prefab == null)
                    {
                        if (!_spawnFailLogged) { _spawnFailLogged = true; Log.LogWarning("[钢琴] 单人模式：Resources 里找不到钢琴 prefab"); }
                        return;
                    }
                    _piano = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                    if (_piano != null) _piano.name = "SimplePiano_LocalPiano";
                }

                if (_piano == null)
                {
                    if (!_spawnFailLogged) { _spawnFailLogged = true; Log.LogWarning("[钢琴] 网络生成失败（null）"); }
                    return;
                }

                // Everything below applies to whichever copy was found or spawned, including the
                // host's copy as seen by a client.
                _pianoPlaced = false;
                _logic = _piano.GetComponent<MusicalValuableLogic>();
                _pianoView = _piano.GetComponent<PhotonView>();
                _grab = _piano.GetComponent<PhysGrabObject>();
                // Falls back to a child PhysGrabObject; without one, the midPoint updates that
                // place the sound are skipped.
                if (_grab == null) _grab = _piano.GetComponentInChildren<PhysGrabObject>(true);
                if (_grab == null && !_grabFailLogged)
                {
                    _grabFailLogged = true;
                    Log.LogWarning("[钢琴] 未找到 PhysGrabObject，声音定位会退化");
                }

                // Colliders are turned off so the hidden instrument cannot be bumped, stood on or
                // hit.
                foreach (Collider col in _piano.GetComponentsInChildren<Collider>(true)) col.enabled = false;

                bool showModel = _showModel != null && _showModel.Value;
                try
                {
                    if (!_vramLogged)
                    {
                        _vramLogged = true;
                        Log.LogInfo("[钢琴] 显卡显存=" + SystemInfo.graphicsMemorySize + "MB（显示模型=" + showModel + "）");
                    }
                }
                catch { }
                if (!showModel)
                {
                    foreach (Renderer r in _piano.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                }

                // A kinematic body ignores physics forces, and with detectCollisions off it takes
                // part in no contacts, so only MovePianoToPlayer's writes move the transform.
                Rigidbody rb = _piano.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.isKinematic = true;
                    rb.detectCollisions = false;
                }
                // Grab components and grab areas are disabled so players cannot pick the
                // instrument up.
                foreach (PhysGrabObject g in _piano.GetComponentsInChildren<PhysGrabObject>(true)) g.enabled = false;
                foreach (PhysGrabObjectGrabArea ga in _piano.GetComponentsInChildren<PhysGrabObjectGrabArea>(true)) ga.enabled = false;
                if (_pianoView != null)
                {
                    // With no observed components the view has nothing to serialize, while RPCs on
                    // it still work.
                    _pianoView.Synchronization = ViewSynchronization.Unreliable;
                    _pianoView.ObservedComponents = null;
                }

                // Refreshed for the new instrument; a value of 0 here blocks PlayNote until the
                // next respawn.
                _keyCount = GetKeyCount();
                int octaves = 0;
                try { octaves = _logic == null ? 0 : _logic.numberOfOctaves; } catch { }
                Log.LogInfo("[钢琴] 隐形钢琴已生成 模式="
                    + (PhotonNetwork.InRoom ? (PhotonNetwork.IsMasterClient ? "多人-房主" : "多人-客机") : "单人")
                    + " ViewID=" + (_pianoView == null ? -1 : _pianoView.ViewID)
                    + " 键数=" + _keyCount
                    + " (numberOfKeys=" + CountFieldValue()
                    + ") 八度数=" + octaves
                    + " 起始MIDI=" + BaseMidi
                    + " 首键=" + FirstKeyInfo());
            }
            catch (Exception e)
            {
                if (!_spawnFailLogged)
                {
                    _spawnFailLogged = true;
                    Log.LogWarning("[钢琴] 生成异常: " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        void OnDestroy()
        {
            try
            {
                // Removes the handler from the static NetworkingClient so it no longer calls into
                // a destroyed plugin.
                if (_eventHooked) PhotonNetwork.NetworkingClient.EventReceived -= OnPhotonEvent;
            }
            catch { }
            _eventHooked = false;
        }

        // 只在关卡里允许钢琴（商店不行）
        static bool PianoSceneAllowed()
        {
            try
            {
                // Requires a level run and rejects any level whose name contains "Shop" in any
                // letter case; a null level name passes, and an exception counts as not allowed.
                if (!SemiFunc.RunIsLevel()) return false;
                RunManager rm = RunManager.instance;
                string lvlName = rm != null && rm.levelCurrent != null ? rm.levelCurrent.name : null;
                if (!string.IsNullOrEmpty(lvlName) && lvlName.IndexOf("Shop", StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
                return true;
            }
            catch { return false; }
        }

        // MoreUIPanel 编辑模式下，用鼠标拖动键盘区域，松开时保存位置
        static bool DragKeyboardInEditMode(Event e)
        {
            try
            {
                if (!PanelEditMode() || !PanelOpen) return false;   // 非编辑模式 / 面板关着就不拖，免得误伤
                Rect kb = _lastKbRect;
                if (kb.width <= 1f) return false;                 // 还没绘制过

                // A drag starts only on a left press inside the whole panel bounds. Adding back 10
                // and 84 turns the bounds' top-left into the keyboard's top-left, undoing the
                // offsets applied in PanelDrawer.
                if (e.type == EventType.MouseDown && e.button == 0 && kb.Contains(e.mousePosition))
                {
                    _kbDragging = true;
                    _kbDragStart = e.mousePosition;
                    _kbDragOrigin = new Vector2(kb.x + 10f, kb.y + 84f);   // 键盘当前左上角（自动位置时也从这里开始）
                    return true;
                }
                if (_kbDragging && e.type == EventType.MouseDrag)
                {
                    Vector2 d = e.mousePosition - _kbDragStart;
                    // For example, origin (500, 800) dragged by (+40, -30) gives (540, 770),
                    // clamped so at least 200x120 px stay on screen; PanelDrawer clamps again
                    // against the real width.
                    float nx = Mathf.Clamp(_kbDragOrigin.x + d.x, 0f, Mathf.Max(0f, Screen.width - 200f));
                    float ny = Mathf.Clamp(_kbDragOrigin.y + d.y, 0f, Mathf.Max(0f, Screen.height - 120f));
                    if (_kbX != null) _kbX.Value = nx;
                    if (_kbY != null) _kbY.Value = ny;
                    return true;
                }
                if (_kbDragging && e.type == EventType.MouseUp)
                {
                    _kbDragging = false;
                    // Saving only on release writes the config file once per drag instead of once
                    // per mouse move.
                    try { if (_inst != null) _inst.Config.Save(); } catch { }
                    Log.LogInfo("[钢琴] 键盘位置已保存: " + (_kbX != null ? _kbX.Value.ToString("F0") : "?") + "," + (_kbY != null ? _kbY.Value.ToString("F0") : "?"));
                    return true;
                }
            }
            catch { }
            return false;
        }

        // 离开允许场景 → 关掉面板、恢复光标、停止演奏
        static void EnsureSceneOk()
        {
            // Acts only while the panel is open; clearing _songPlaying makes a running PlaySong
            // end at its next check.
            if (!PanelOpen) return;
            if (PianoSceneAllowed()) return;
            PanelOpen = false;
            ExitUiMode();
            _songPlaying = false;
            _fx.Clear();
            Log.LogInfo("[钢琴] 已离开关卡场景，面板自动关闭");
        }

        // 记录为什么还不能生成（只记录一次）
        static void LogSpawnWait(string reason)
        {
            if (_spawnWaitLogged) return;
            _spawnWaitLogged = true;
            if (Time.unscaledTime < _nextWaitLogAt) return;
            _nextWaitLogAt = Time.unscaledTime + 10f;
            Log.LogInfo("[钢琴] 等待生成隐形钢琴：" + reason);
        }

        static int GetKeyCount()
        {
            // Prefers the live musicKeys count; an empty or missing list falls back to
            // numberOfKeys, and any failure gives 0, which PlayNote treats as not ready.
            if (_logic == null) return 0;
            try
            {
                IList keys = _keysField == null ? null : _keysField.GetValue(_logic) as IList;
                if (keys != null && keys.Count > 0) return keys.Count;
                return _countField == null ? 0 : Convert.ToInt32(_countField.GetValue(_logic));
            }
            catch { return 0; }
        }

        static int CountFieldValue()
        {
            // -1 tells a missing field or a failed read apart from a real 0 in the spawn log.
            try { return _countField == null ? -1 : Convert.ToInt32(_countField.GetValue(_logic)); }
            catch { return -1; }
        }

        // 描述 MusicalValuableLogic 的首键（诊断用：看它到底读到了什么音源）
        static string FirstKeyInfo()
        {
            try
            {
                // Reports the first clip's name and how many variants the first key has; failing
                // that, the source clip's name; failing that, a placeholder text.
                IList keys = _keysField == null ? null : _keysField.GetValue(_logic) as IList;
                if (keys == null || keys.Count == 0) return "(无键)";
                Sound s = keys[0] as Sound;
                if (s == null) return "(空 Sound)";
                if (s.Sounds != null && s.Sounds.Length > 0 && s.Sounds[0] != null)
                    return s.Sounds[0].name + " x" + s.Sounds.Length;
                if (s.Source != null && s.Source.clip != null) return s.Source.clip.name;
                return "(无 clip)";
            }
            catch { return "(异常)"; }
        }

        /// <summary>
        /// Registration retry state, covering up to 15 timed retries after the one made in Awake.
        /// </summary>
        static int _drawerTries;       // 已尝试次数
        static float _nextDrawerTryAt;   // 下次尝试时间
        static bool _drawerFailLogged;   // 是否已经警告过失败
        static Harmony _harmony;   // 保存 Harmony 引用（补扫调用方时要用）
        static int _callerScanTries;  // 补扫次数（每 10 秒一轮，最多 6 轮）
        static float _nextCallerScanAt;
        static int _callerPatched;    // 补扫到的方法累计数

        static void RetryDrawerRegister()
        {
            if (_drawerRegistered || _drawerTries >= 15) return;   // 大约 30 秒，足够面板装载完成
            if (Time.unscaledTime < _nextDrawerTryAt) return;
            // Spacing of 2 s over 15 tries gives the roughly 30 s window; after that the warning
            // is logged once and OnGUI keeps drawing the panel itself.
            _nextDrawerTryAt = Time.unscaledTime + 2f;
            _drawerTries++;
            TryRegisterDrawer();
            if (_drawerRegistered)
                Log.LogInfo("[钢琴] 第 " + _drawerTries + " 次尝试注册成功");
            else if (_drawerTries >= 15 && !_drawerFailLogged)
            {
                _drawerFailLogged = true;
                Log.LogWarning("[钢琴] 注册 MoreUIPanel 绘制失败（已试 15 次），键盘将自绘、无法随面板拖动");
            }
        }

        /// <summary>
        /// The delegates are kept in static fields so the same instances stay referenced for as
        /// long as the panel may call them.
        /// </summary>
        static MethodInfo _muiRegisterDrawer;   // 注册用的重载方法
        static PropertyInfo _muiEditModeProp;   // MoreUIPanel.Plugin.EditMode（编辑模式开关）
        static Action<Rect> _muiDrawerCallback;   // 绘制回调
        static Func<Rect> _muiBoundsCallback;
        static Rect _lastKbRect;                  // 键盘区域最后一帧的位置（供 MoreUIPanel 作可拖动范围）

        // MoreUIPanel.Plugin.EditMode：true=编辑模式（可拖动）
        static bool PanelEditMode()
        {
            try
            {
                // The property is searched across loaded assemblies until it is found and then
                // cached; while the panel type is absent, the method returns false.
                if (_muiEditModeProp == null)
                {
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type t = asm.GetType("MoreUIPanel.Plugin", false);
                        if (t == null) continue;
                        _muiEditModeProp = t.GetProperty("EditMode", BindingFlags.Static | BindingFlags.Public);
                        if (_muiEditModeProp != null) break;
                    }
                }
                if (_muiEditModeProp == null) return false;
                return (bool)_muiEditModeProp.GetValue(null, null);   // true=编辑模式（可拖动）；false=浏览模式
            }
            catch { return false; }
        }

        static void TryRegisterDrawer()
        {
            try
            {
                // 在所有已装载程序集里找 MoreUIPanel.Plugin（不依赖装载顺序）
                Type mui = null;
                // Looks the type up by name, so no compile-time reference to the panel is needed;
                // if it is missing the method just returns and the retry loop tries again.
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    mui = asm.GetType("MoreUIPanel.Plugin", false);
                    if (mui != null) break;
                }
                if (mui == null) { V("还没找到 MoreUIPanel.Plugin 类型"); return; }

                // 优先用 3 参数重载（带可拖动范围）；只有 2 参数版本就退回兼容用法。
                MethodInfo reg = mui.GetMethod("RegisterDrawer", new Type[] { typeof(string), typeof(Action<Rect>), typeof(Func<Rect>) });
                _muiDrawerCallback = PanelDrawer;
                _muiBoundsCallback = delegate { return _lastKbRect; };
                bool has3 = false;
                // The 3-argument overload also receives a bounds callback that reads _lastKbRect
                // on each call, so the panel always sees the latest layout.
                if (reg != null)
                {
                    reg.Invoke(null, new object[] { "brametia.SimplePiano", _muiDrawerCallback, _muiBoundsCallback });
                    _muiRegisterDrawer = reg;
                    has3 = true;
                }
                else
                {
                    reg = mui.GetMethod("RegisterDrawer", new Type[] { typeof(string), typeof(Action<Rect>) });
                    // With neither overload present nothing is registered, and _drawerRegistered
                    // stays false.
                    if (reg == null) return;
                    reg.Invoke(null, new object[] { "brametia.SimplePiano", _muiDrawerCallback });
                    _muiRegisterDrawer = reg;
                }
                _drawerRegistered = true;
                Log.LogInfo("[钢琴] 已注册到 MoreUIPanel：重载=" + (has3 ? "3参数(带可拖范围)" : "2参数(无范围!)") + "  当前范围=" + _lastKbRect);
            }
            catch (Exception e)
            {
                if (!_drawerFailLogged)
                {
                    _drawerFailLogged = true;
                    Log.LogWarning("[钢琴] 注册面板绘制异常: " + e.GetType().Name + " " + e.Message);
                }
            }
        }

        // MoreUIPanel 的绘制回调：传入的区域不用，按自己的坐标布局；面板没打开时只更新范围不绘制
        static void PanelDrawer(Rect area)
        {
            try
            {
                // Width is 94% of the screen, capped at 900 px but never below 600: a 1920 px
                // screen gives 900, 640 px gives 601.6, and 600 px gives 600.
                float w = Mathf.Max(600f, Mathf.Min(Screen.width * 0.94f, 900f));
                float h = 150f;
                // 有保存的坐标就用，否则放在屏幕下方居中；再夹在屏幕内
                float x = (_kbX != null && _kbX.Value >= 0f) ? _kbX.Value : (Screen.width - w) * 0.5f;
                // The default y leaves 150 px below the keys; the clamps then keep the keys fully
                // on screen when config holds an old or oversized coordinate.
                float y = (_kbY != null && _kbY.Value >= 0f) ? _kbY.Value : (Screen.height - h - 150f);
                x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - w));
                y = Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height - h));
                // 记录整个面板的范围（含上方标题/工具行）
                _lastKbRect = new Rect(x - 10f, y - 84f, w + 20f, h + 128f);
                if (!PanelOpen) return;   // 面板关着就不画
                // DrawKeyboard draws its outer box with the same -10/-84 offsets used for
                // _lastKbRect, so the drag area matches what is drawn.
                DrawKeyboard(x, y, w, h);
            }
            catch { }
        }

        // =================================================================
        // 多人：客机把音符索引发给房主，房主用原版 MusicKeyPressedRPC 发给发送者以外的其他人，
        // 并再发一个 HostNoteEventCode 事件，客机的琴是本地幽灵琴时用它的 PlayKey 发声。
        // =================================================================
        static void OnPhotonEvent(EventData e)
        {
            try
            {
                // Two event codes share this handler: any peer handles HostNoteEventCode, but only
                // a host with a networked instrument handles NoteEventCode. The payload is one
                // byte holding the key index, so an index must fit in a byte; the largest key
                // limit here is 108.
                if (e == null) return;

                // --------- 客机：收到房主转发的音符 → 用自己钢琴的 PlayKey 本地发声 ---------
                if (e.Code == HostNoteEventCode)
                {
                    byte[] bd = e.CustomData as byte[];
                    if (bd == null || bd.Length < 1) return;
                    // A byte reads as 0..255, so the index is never negative.
                    int idx = bd[0];
                    // The host's RPC already sounded the note on a networked instance, so only a
                    // local ghost plays it here. _lastLocalIdx and _lastLocalAt update only when
                    // PlayKey succeeded.
                    if ((_pianoView == null || _pianoView.ViewID == 0) && PlayViaPlayKey(idx))
                    {
                        _lastLocalIdx = idx;
                        _lastLocalAt = Time.unscaledTime;
                    }
                    if (_localAlways != null && _localAlways.Value) PlayLocal(idx);   // 可选：再本地 2D 播一遍
                    return;
                }

                if (e.Code != NoteEventCode) return;          // 只管客机→房主 这路事件
                if (!PhotonNetwork.IsMasterClient) return;    // 只有房主处理
                // ViewID 0, or no view at all, means the host has no networked instrument to call
                // the RPC on.
                if (_pianoView == null || _pianoView.ViewID == 0) return;

                byte[] d = e.CustomData as byte[];
                if (d == null || d.Length < 1) return;
                int idx2 = d[0];
                // Indices at or past the current instrument's limit are dropped, for example 48 or
                // more while the guitar is selected.
                if (idx2 >= InstrKeyLimit()) return;

                // 声音从钢琴当前位置发出
                if (_grab != null) _grab.midPoint = _piano.transform.position;

                // 原版 RPC 发给其他玩家（发来音符的客机自己已经发过声，不再发给它）
                List<int> relayTo = new List<int>();
                // PlayerListOthers does not include the host, so only remote players other than
                // the sender receive the RPC, one call per player.
                foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerListOthers)
                {
                    if (p.ActorNumber == e.Sender) continue;
                    _pianoView.RPC("MusicKeyPressedRPC", p, idx2, 0);
                    relayTo.Add(p.ActorNumber);
                }

                // 再转发给其他客机
                try
                {
                    // The event goes to the same players as the RPC: every peer except the host and
                    // the client that sent the note.
                    PhotonNetwork.RaiseEvent(HostNoteEventCode, new byte[] { (byte)idx2 },
                        new RaiseEventOptions { TargetActors = relayTo.ToArray() }, SendOptions.SendReliable);
                }
                catch { }
            }
            catch { }
        }

        // --------- 客机：用 Photon 事件把音符发给房主 ---------
        static void SendNoteToHost(int idx)
        {
            try
            {
                // Receivers MasterClient delivers the event to the host only; the caller plays the
                // note locally as well, and send failures are ignored.
                PhotonNetwork.RaiseEvent(NoteEventCode, new byte[] { (byte)idx },
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
            catch { }
        }

        // 按键处理；MoreUIPanel 绘制没注册上时自己画面板
        void OnGUI()
        {
            try
            {
                Event e = Event.current;
                if (e == null) return;
                // Drag handling runs first and consumes the mouse event, so a drag does not also
                // press toolbar buttons.
                if (DragKeyboardInEditMode(e)) { e.Use(); return; }

                // F9, F7 and F10 are checked before the panel state, so they also work with the
                // panel closed.
                if (e.type == EventType.KeyDown)
                {
                    // F9：按 idx 0,6,12…108 试奏，听音高变化
                    if (e.keyCode == KeyCode.F9)
                    {
                        if (_inst != null) _inst.StartCoroutine(TestScale());
                        e.Use(); return;
                    }
                    // F7：删掉钢琴，下次检查时在玩家脚下重新生成
                    if (e.keyCode == KeyCode.F7)
                    {
                        RespawnPianoAtPlayer();
                        e.Use(); return;
                    }
                    // F10：逐个索引试奏并把实际音高写进日志
                    if (e.keyCode == KeyCode.F10)
                    {
                        MeasureRange();
                        e.Use(); return;
                    }
                    // 开关键：不在关卡里时只提示一次，不打开面板
                    if (_toggleKey != null && e.keyCode == _toggleKey.Value.MainKey)
                    {
                        // Opening is refused outside a level, but closing is always allowed;
                        // _sceneWarned limits the hint to once until the panel is next toggled.
                        if (!PanelOpen && !PianoSceneAllowed())
                        {
                            if (!_sceneWarned) { _sceneWarned = true; Log.LogInfo("[钢琴] 只能在关卡里打开钢琴（商店/卡车不可用）"); }
                            e.Use(); return;
                        }
                        _sceneWarned = false;
                        // 开关钢琴面板：打开时解锁光标，关闭时恢复
                        PanelOpen = !PanelOpen;
                        if (PanelOpen) EnterUiMode();
                        else ExitUiMode();
                        Log.LogInfo("[钢琴] 面板 " + (PanelOpen ? "打开" : "关闭"));
                        e.Use(); return;
                    }

                    // ---- 曲目选择 / 演奏 ----
                    if (PanelOpen)
                    {
                        // A rescan resets the selection to the first song, and stops playback only
                        // if the list came back empty.
                        if (e.keyCode == KeyCode.F6) { _songs = Songs.LoadAll(); _songIndex = 0; if (_songs.Count == 0) _songPlaying = false; Log.LogInfo("[钢琴] 重新扫描曲目: " + _songs.Count + " 首"); e.Use(); return; }
                        // The index wraps both ways: with 5 songs, ; from index 0 goes to 4, and '
                        // from 4 goes to 0. Switching songs stops playback first.
                        if (e.keyCode == KeyCode.Semicolon) { if (_songs.Count > 0) { _songPlaying = false; _songIndex = (_songIndex - 1 + _songs.Count) % _songs.Count; Log.LogInfo("[钢琴] 选曲: " + _songs[_songIndex].Name); } e.Use(); return; }
                        if (e.keyCode == KeyCode.Quote) { if (_songs.Count > 0) { _songPlaying = false; _songIndex = (_songIndex + 1) % _songs.Count; Log.LogInfo("[钢琴] 选曲: " + _songs[_songIndex].Name); } e.Use(); return; }
                        if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                        {
                            // Enter toggles: it stops a running song, or else starts the selected
                            // one as a coroutine on the plugin instance.
                            if (_songPlaying) { _songPlaying = false; Log.LogInfo("[钢琴] 已停止演奏"); }
                            else if (_songs.Count > 0 && _inst != null) _inst.StartCoroutine(PlaySong(_songs[_songIndex]));
                            e.Use(); return;
                        }

                        // ---- 演奏：面板打开时所有按键都吃掉，不让它们再触发别的操作 ----
                        if (_seenKeys < 30) { _seenKeys++; Log.LogInfo("[钢琴] 收到按键 keyCode=" + e.keyCode + " 字符=" + (e.character == 0 ? "(无)" : e.character.ToString())); }
                        // Every other key is consumed while the panel is open, whether it played a
                        // note or not, so nothing else receives it.
                        if (HandlePlayKey(e)) e.Use();
                        e.Use();
                        return;
                    }
                }

                if (PanelOpen && !_drawerRegistered) DrawPanel();   // 绘制函数没注册上才自己画
            }
            catch (Exception ex) { Log.LogWarning("[钢琴] OnGUI 异常: " + ex.Message); }
        }

        // =================================================================
        // 键盘 UI + 演奏
        // =================================================================
        static Texture2D WhiteTex()
        {
            if (_white == null)
            {
                _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            return _white;
        }

        // 记录一次按键特效（随机颜色）
        static void FxHit(int midi)
        {
            try
            {
                // A repeated hit on the same note overwrites its entry, restarting the effect with
                // a new random hue at saturation 0.9 and brightness 1.
                Color c = Color.HSVToRGB(UnityEngine.Random.value, 0.9f, 1f);
                _fx[midi] = new KeyValuePair<float, Color>(Time.unscaledTime, c);
            }
            catch { }
        }

        // 自绘面板（MoreUIPanel 不可用时）
        static void DrawPanel()
        {
            // Unlike PanelDrawer there is no 600 px minimum, and the origin comes from _uiX/_uiY
            // rather than _kbX/_kbY.
            float w = Mathf.Min(Screen.width * 0.94f, 900f);
            float h = 150f;
            float x, y;
            GetUiOrigin(w, h, out x, out y);
            DrawKeyboard(x, y, w, h);
        }

        static void DrawKeyboard(float x, float y, float w, float h)
        {
            int count = 28;  // 白键总数（4 个八度）
            // The outer box uses the same offsets as _lastKbRect: a 10 px left margin and 84 px
            // above the keys for the title, hint, info and toolbar rows.
            GUI.Box(new Rect(x - 10f, y - 84f, w + 20f, h + 128f), "");
            GUI.Label(new Rect(x, y - 80f, w, 20f), InstrTitleText());
            GUI.Label(new Rect(x, y - 60f, w, 20f), InstrHintText());
            // 乐器底色
            DrawInstrumentTheme(x, y, w, h, y + 26f);

            // 工具行
            float ty = y - 16f;
            // 曲目按钮起点
            float rx = x + 126f;
            // 左侧按钮：乐器切换
            if (GUI.Button(new Rect(x, ty, 120f, 22f), "乐器: " + InstrNames[InstrIndex()]))
            {
                // Cycles through the instruments in array order and wraps after the last one;
                // saving right away and calling RefreshPiano make the switch persist and respawn
                // the instrument.
                int nextI = (InstrIndex() + 1) % InstrNames.Length;
                if (_instrument != null) _instrument.Value = InstrNames[nextI];
                try { if (_inst != null) _inst.Config.Save(); } catch { }
                RefreshPiano();
                Log.LogInfo("[钢琴] 已切换乐器: " + InstrNames[nextI] + " → " + InstrPaths[nextI]);
            }
            if (GUI.Button(new Rect(rx, ty, 34f, 22f), "↻"))
            {
                _songs = Songs.LoadAll(); _songIndex = 0;
                if (_songs.Count == 0) _songPlaying = false;
                Log.LogInfo("[钢琴] 重扫曲目: " + _songs.Count);
            }
            if (GUI.Button(new Rect(rx + 38f, ty, 30f, 22f), "◀") && _songs.Count > 0) { _songPlaying = false; _songIndex = (_songIndex - 1 + _songs.Count) % _songs.Count; }
            if (_songPlaying)
            {
                if (GUI.Button(new Rect(rx + 72f, ty, 44f, 22f), "■")) { _songPlaying = false; Log.LogInfo("[钢琴] 停止演奏"); }
            }
            else
            {
                if (GUI.Button(new Rect(rx + 72f, ty, 44f, 22f), "▶") && !_songPlaying && _songs.Count > 0 && _inst != null)
                    _inst.StartCoroutine(PlaySong(_songs[_songIndex]));
            }
            if (GUI.Button(new Rect(rx + 120f, ty, 30f, 22f), "▶|") && _songs.Count > 0) { _songPlaying = false; _songIndex = (_songIndex + 1) % _songs.Count; }

            // 曲目名按钮：每页 4 首，当前曲目高亮
            float nx = rx + 156f;
            // Songs are shown 4 per page, and the page follows the selection: index 6 is on page
            // 1, which shows songs 4 to 7 (zero-based).
            int page = _songs.Count > 0 ? _songIndex / 4 : 0;
            {
                int start = page * 4;
                int end = Mathf.Min(start + 4, _songs.Count);
                for (int n = start; n < end; n++)
                {
                    float bw = 150f;
                    // GUI.color tints everything drawn after it, so it is reset to white after
                    // each button.
                    if (n == _songIndex) GUI.color = new Color(0.5f, 1f, 0.6f);   // 当前曲目高亮（绿色）
                    if (GUI.Button(new Rect(nx, ty, bw, 22f), _songs[n].Name))
                    {
                        _songPlaying = false; _songIndex = n; Log.LogInfo("[钢琴] 选曲: " + _songs[n].Name);
                    }
                    GUI.color = Color.white;
                    nx += bw + 4f;
                }
            }
            if (_songs.Count == 0) GUI.Label(new Rect(x + 156f, ty, w - 160f, 22f), "（Songs 目录为空：放 .mid/.txt 后按 ↻）");
            else if (_songs.Count > 4) { if (_songIndex >= _songs.Count) _songIndex = 0; }

            // 曲目信息
            string info = (_songs.Count == 0 || _songIndex < 0 || _songIndex >= _songs.Count)
                ? "曲目: 无（放进 Songs 目录后按 ↻）"
                : "当前曲目 " + (_songIndex + 1) + "/" + _songs.Count + ": " + _songs[_songIndex].Name
                  + "  ｜ 第 " + (page + 1) + "/" + Mathf.CeilToInt(_songs.Count / 4f) + " 页"
                  + (_songPlaying ? "  ▶ 播放中" : "  （点名字或 ; ' 切换，Enter 播放）");
            GUI.Label(new Rect(x, y - 40f, w, 20f), info);

            // 这一帧各键在屏幕上的位置（播放特效要按音符位置定位）
            _fxRects.Clear();
            // The 28 white keys share the width, so 900 px gives about 32 px per key; the first
            // key drawn is the C of the current octave window.
            float keyW = w / count;
            float now = Time.unscaledTime;
            int midiBase = PianoBaseMidi + _octave * 12;
            // 按键从工具行下方开始画
            float keyTop = y + 26f;
            // 吉他琴盘：6 弦 × 8 品
            if (InstrIndex() == 1) { DrawGuitarBoard(x, keyTop, w, h); DrawFxPass(Time.unscaledTime); GUI.color = Color.white; return; }
            // 竖琴琴盘：竖直琴弦
            if (InstrIndex() == 2) { DrawHarpBoard(x, keyTop, w, h); DrawFxPass(Time.unscaledTime); GUI.color = Color.white; return; }
            // Piano and banjo fall through to the keyboard layout: whites are drawn first, then
            // blacks, so black keys lie on top of the whites they overlap.
            for (int oct = 0; oct < 4; oct++)
            {
                for (int i = 0; i < 7; i++)
                {
                    // For example, window 1, second octave (oct 1), third white key (E): 48 + 12 +
                    // 12 + 4 = 76.
                    int off = midiBase + oct * 12 + WhiteOffsets[i];
                    int key = oct * 7 + i;
                    Rect r = new Rect(x + key * keyW + 1f, keyTop, keyW - 2f, h);
                    GUI.color = new Color(0.97f, 0.97f, 0.93f);
                    GUI.DrawTexture(r, WhiteTex());
                    GUI.color = Color.white;
                    GUI.Label(new Rect(r.x, r.yMax - 34f, r.width, 32f), NoteName(off) + "\n" + KeyLabel(off), KeyStyle());
                    DrawFx(r, off, now);
                }
            }
            int[] blackSemis = new int[] { 1, 3, 6, 8, 10 };
            for (int oct = 0; oct < 4; oct++)
            {
                for (int bi = 0; bi < blackSemis.Length; bi++)
                {
                    int semi = blackSemis[bi];
                    int off = midiBase + oct * 12 + semi;
                    float gx = x + (oct * 7 + WhiteIndexForOffset(semi)) * keyW;
                    // A black key is 0.68 of a white key wide and 62% as tall, centered on gx.
                    Rect r = new Rect(gx - keyW * 0.34f, keyTop, keyW * 0.68f, h * 0.62f);
                    GUI.color = new Color(0.12f, 0.12f, 0.14f);
                    GUI.DrawTexture(r, WhiteTex());
                    GUI.color = Color.white;
                    GUIStyle st = KeyStyle();
                    GUI.Label(new Rect(r.x, r.yMax - 30f, r.width, 28f), NoteName(off) + "\n" + KeyLabel(off), st);
                    DrawFx(r, off, now);
                }
            }

            GUI.color = Color.white;

            // 特效对应的键不在可见范围：找相差整八度的可见键来画
            if (_fx.Count > 0)
            {
                // The copy lets DrawFx remove expired entries without breaking the enumeration of
                // _fx.
                List<KeyValuePair<int, KeyValuePair<float, Color>>> list = new List<KeyValuePair<int, KeyValuePair<float, Color>>>(_fx);
                for (int idx = 0; idx < list.Count; idx++)
                {
                    int mi = list[idx].Key;
                    Rect rr;
                    if (!_fxRects.TryGetValue(mi, out rr))
                    {
                        bool found = false;
                        for (int off = 1; off <= 6 && !found; off++)
                        {
                            if (_fxRects.TryGetValue(mi + 12 * off, out rr)) { found = true; break; }
                            if (_fxRects.TryGetValue(mi - 12 * off, out rr)) { found = true; break; }
                        }
                        if (!found) continue;
                    }
                    DrawFx(rr, mi, now);
                }
            }
            GUI.color = Color.white;
        }

        // 吉他/竖琴琴盘的特效层：按 _fxRects 里记录的格子位置画，找不到就用相差整八度的格子
        static void DrawFxPass(float now)
        {
            try
            {
                if (_fx.Count == 0) { GUI.color = Color.white; return; }
                // The dictionary is copied to a list first because DrawFx may remove entries
                // during the loop.
                List<KeyValuePair<int, KeyValuePair<float, Color>>> list = new List<KeyValuePair<int, KeyValuePair<float, Color>>>(_fx);
                for (int idx = 0; idx < list.Count; idx++)
                {
                    int mi = list[idx].Key;
                    Rect rr;
                    if (!_fxRects.TryGetValue(mi, out rr))
                    {
                        bool found = false;
                        // At each step it tries the same note one octave further up, then down;
                        // for example, note 40 with no cell of its own matches a cell for 52, or
                        // failing that, 28.
                        for (int off = 1; off <= 6 && !found; off++)
                        {
                            if (_fxRects.TryGetValue(mi + 12 * off, out rr)) found = true;
                            else if (_fxRects.TryGetValue(mi - 12 * off, out rr)) found = true;
                        }
                        if (!found) continue;
                    }
                    DrawFx(rr, mi, now);
                }
            }
            catch { }
            GUI.color = Color.white;
        }

        // 当前八度起 48 个半音里有键位字母的音（MIDI, 字母）
        static List<KeyValuePair<int, string>> WindowKeys()
        {
            // Walks the 48 semitones of the current window in ascending order and keeps those
            // KeyLabel can name, which with the four rows is 32 notes, because the Q row's first
            // two repeat the A row.
            List<KeyValuePair<int, string>> wins = new List<KeyValuePair<int, string>>();
            int midiBase = PianoBaseMidi + _octave * 12;
            for (int mi = 0; mi < PianoBaseMidi; mi++)
            {
                int off = midiBase + mi;
                string nm = KeyLabel(off);
                if (string.IsNullOrEmpty(nm)) continue;
                wins.Add(new KeyValuePair<int, string>(off, nm));
            }
            return wins;
        }

        static GUIStyle _boardStyle;
        static GUIStyle BoardStyle()
        {
            // Built on the first call from drawing code, where GUI.skin is available, and reused
            // afterwards.
            if (_boardStyle == null)
            {
                _boardStyle = new GUIStyle(GUI.skin.label);
                _boardStyle.fontSize = 12;
                _boardStyle.alignment = TextAnchor.MiddleCenter;
                _boardStyle.normal.textColor = new Color(1f, 0.97f, 0.88f);
            }
            return _boardStyle;
        }

        // 吉他琴盘：6 弦（行）× 8 品（列）
        static void DrawGuitarBoard(float x, float y, float w, float h)
        {
            List<KeyValuePair<int, string>> wins = WindowKeys();
            if (wins.Count == 0) { GUI.Label(new Rect(x, y, w, 24f), "吉他就绪中…"); return; }
            int strings = 6;
            int frets = 8;
            // The board has 48 cells (6 x 8); the 32 window notes fill them column by column, so
            // columns 0 to 4 are full and column 5 holds two.
            int show = Mathf.Min(wins.Count, strings * frets);
            float cellW = w / frets;
            float cellH = h / strings;
            // 木色琴盘底
            GUI.color = new Color(0.32f, 0.20f, 0.10f, 0.55f);
            GUI.DrawTexture(new Rect(x, y, w, h), WhiteTex());
            // 左侧琴枕
            GUI.color = new Color(0.96f, 0.93f, 0.85f, 0.9f);
            GUI.DrawTexture(new Rect(x - 5f, y, 5f, h), WhiteTex());
            // 品丝
            GUI.color = new Color(0.85f, 0.8f, 0.7f, 0.25f);
            for (int f = 1; f <= frets; f++) GUI.DrawTexture(new Rect(x + cellW * f, y, 1f, h), WhiteTex());
            for (int s = 0; s < strings; s++)
            {
                GUI.color = new Color(0.93f, 0.86f, 0.72f, 0.75f);
                GUI.DrawTexture(new Rect(x, y + cellH * s + cellH * 0.5f - 1f, w, s == 0 || s == strings - 1 ? 2.6f : 1.4f), WhiteTex());
            }
            for (int k = 0; k < show; k++)
            {
                // k % 6 picks the string row and k / 6 the fret column, so consecutive notes run
                // down one column before moving to the next.
                int r = k % strings;
                int c = k / strings;
                Rect rect = new Rect(x + cellW * c + 1f, y + cellH * r + 1f, cellW - 2f, cellH - 2f);
                GUI.color = new Color(1f, 0.9f, 0.6f, 0.3f);
                GUI.DrawTexture(rect, WhiteTex());
                GUI.color = Color.white;
                GUI.Label(rect, wins[k].Value + "\n" + NoteName(wins[k].Key), BoardStyle());
                // Recorded so DrawFxPass can draw a hit effect over this cell.
                _fxRects[wins[k].Key] = rect;
            }
            for (int s = 0; s < strings; s++)
            {
                GUI.color = new Color(1f, 0.95f, 0.8f);
                GUI.Label(new Rect(x - 22f, y + cellH * s + cellH * 0.5f - 9f, 20f, 18f), GuitarStrings[s]);
            }
            GUI.color = Color.white;
        }

        // 竖琴琴盘：最多 24 根竖直琴弦，C 音的弦加粗
        static void DrawHarpBoard(float x, float y, float w, float h)
        {
            List<KeyValuePair<int, string>> wins = WindowKeys();
            if (wins.Count == 0) { GUI.Label(new Rect(x, y, w, 24f), "竖琴就绪中…"); return; }
            // Only the lowest 24 window notes get strings, so higher labeled notes have no cell of
            // their own; their effects are drawn only if an octave-shifted string exists.
            int showN = Mathf.Min(wins.Count, 24);
            float cellW = w / showN;
            GUI.color = new Color(0.3f, 0.24f, 0.08f, 0.55f);
            GUI.DrawTexture(new Rect(x, y, w, h), WhiteTex());
            GUI.color = new Color(0.95f, 0.85f, 0.55f, 0.95f);
            GUI.DrawTexture(new Rect(x - 6f, y - 6f, w + 12f, 6f), WhiteTex());
            GUI.DrawTexture(new Rect(x - 6f, y + h, w + 12f, 6f), WhiteTex());
            GUI.DrawTexture(new Rect(x - 6f, y - 6f, 6f, h + 12f), WhiteTex());
            GUI.DrawTexture(new Rect(x + w, y - 6f, 6f, h + 12f), WhiteTex());
            for (int k = 0; k < showN; k++)
            {
                Rect rect = new Rect(x + cellW * k, y, cellW, h);
                bool midC = NoteName(wins[k].Key).StartsWith("C");
                GUI.color = midC ? new Color(1f, 0.96f, 0.75f, 0.95f) : new Color(1f, 0.93f, 0.7f, 0.55f);
                GUI.DrawTexture(new Rect(rect.x + cellW * 0.5f - 1f, rect.y, midC ? 2.6f : 1.3f, rect.height), WhiteTex());
                GUI.color = Color.white;
                GUI.Label(new Rect(rect.x, rect.yMax - 30f, cellW, 28f), NoteName(wins[k].Key) + "\n" + wins[k].Value, KeyStyle());
                _fxRects[wins[k].Key] = rect;
            }
            GUI.color = Color.white;
        }

        // 标题行：乐器、音域、键位数、关闭键
        static string InstrTitleText()
        {
            try
            {
                int ii = InstrIndex();
                // The range spans the instrument's octave count from the window base: piano (6
                // octaves) at window 0 gives C3 to B8.
                int bs = PianoBaseMidi + _octave * 12;
                int hi = bs + InstrOct() * 12 - 1;
                return InstrNames[ii] + "　音域 " + NoteName(bs) + "~" + NoteName(hi)
                    + "　键位 " + InstrKeys[ii] + "×" + InstrOctaves[ii] + "=" + InstrKeyLimit()
                    + "　" + ToggleName() + " 关闭";
            }
            catch { return InstrNames[InstrIndex()]; }
        }

        // 操作提示行
        static string InstrHintText()
        {
            return "白键 Z-M ｜ A-L ｜ Q-P　黑键 1~8　, . 换八度（当前 " + _octave + "）　; ' 选曲　Enter 播放　F6 重扫　F7 召唤　F2 拖动";
        }

        static string ToggleName()
        {
            try { return "["; } catch { }
            return KeyCode.LeftBracket.ToString();
        }

        static string KeyHintText()
        {
            return "Z X C V B N M ｜ A S D F G H J K L ｜ Q W E R T Y U I O P";
        }

        // 按乐器画面板底色和装饰线
        static void DrawInstrumentTheme(float x, float y, float w, float h, float keyTop)
        {
            try
            {
                int instrI = InstrIndex();
                Rect pr = new Rect(x - 10f, y - 84f, w + 20f, h + 128f);
                if (instrI == 1)
                {
                    // 吉他：木色底 + 6 条弦
                    GUI.color = new Color(0.28f, 0.17f, 0.09f, 0.35f);
                    GUI.DrawTexture(pr, WhiteTex());
                    GUI.color = new Color(0.93f, 0.86f, 0.72f, 0.55f);
                    for (int rs = 0; rs < 6; rs++)
                    {
                        // Six lines start at keyTop+18 and are spaced (h-40)/5 apart, which is 22
                        // px when h = 150; the outer two lines are thicker.
                        float ly = keyTop + (h - 40f) * (rs / 5f) + 18f;
                        GUI.DrawTexture(new Rect(x, ly, w, rs == 0 || rs == 5 ? 2.2f : 1.4f), WhiteTex());
                    }
                }
                else if (instrI == 2)
                {
                    // 竖琴：金色底 + 15 条竖线
                    GUI.color = new Color(0.35f, 0.28f, 0.08f, 0.3f);
                    GUI.DrawTexture(pr, WhiteTex());
                    GUI.color = new Color(1f, 0.93f, 0.7f, 0.45f);
                    int lineCount = 15;
                    for (int st = 0; st < lineCount; st++)
                    {
                        // Fifteen lines are spread over w-20 with 10 px insets, and every fifth
                        // one (0, 5, 10) is thicker.
                        float hx = x + (w - 20f) * (st / (float)(lineCount - 1)) + 10f;
                        GUI.DrawTexture(new Rect(hx, keyTop, st % 5 == 0 ? 2f : 1.2f, h), WhiteTex());
                    }
                }
                GUI.color = Color.white;
            }
            catch { }
        }

        // 黑键半音 → 它右侧白键在八度内的序号（黑键画在两白键交界处）
        static int WhiteIndexForOffset(int off)
        {
            switch (off)
            {
                case 1: return 0;
                case 3: return 1;
                case 6: return 3;
                case 8: return 4;
                default: return 5;   // 10
            }
        }

        // 琴键上的小字样式（底部居中）
        static GUIStyle _keyStyle;
        static GUIStyle KeyStyle()
        {
            if (_keyStyle == null)
            {
                _keyStyle = new GUIStyle(GUI.skin.label);
                _keyStyle.fontSize = 11;
                _keyStyle.alignment = TextAnchor.LowerCenter;
                _keyStyle.normal.textColor = Color.black;
            }
            return _keyStyle;
        }

        // 按键特效：先闪一下，再向上拖出渐隐的光柱
        static void DrawFx(Rect r, int midi, float now)
        {
            KeyValuePair<float, Color> st;
            if (!_fx.TryGetValue(midi, out st)) return;
            // Timeline of one hit: the entry is removed once it is older than 0.9 s, nothing is
            // drawn before 0 or after 0.6 s, and a flash fades from alpha 0.55 to 0 over the first
            // 0.18 s.
            float age = now - st.Key;
            if (age > 0.9f) { try { _fx.Remove(midi); } catch { } return; }
            if (age < 0f || age > 0.6f) return;

            Color c = st.Value;
            if (age < 0.18f)
            {
                GUI.color = new Color(c.r, c.g, c.b, 0.55f * (1f - age / 0.18f));
                GUI.DrawTexture(r, WhiteTex());
            }

            // The column grows to 1.9 times the key height in 0.12 s, then fades linearly to 0 at
            // 0.6 s; for example, at 0.36 s fade is 1 - 0.24/0.48 = 0.5.
            float rise = Mathf.Clamp01(age / 0.12f);
            float fade = age <= 0.12f ? 1f : Mathf.Clamp01(1f - (age - 0.12f) / 0.48f);
            float totalH = r.height * 1.9f * rise;
            float centerX = r.x + r.width * 0.18f;
            float frontW = r.width * 0.64f;

            const int TRAIL = 10;
            // Ten stacked slices form the trail: slice i covers the i-th tenth of the column
            // upward, with alpha falling from 0.85 x fade at the key to 0.085 x fade at the tip.
            for (int i = 0; i < TRAIL; i++)
            {
                float t0 = i / (float)TRAIL;
                float top = r.y - totalH * t0;
                float bot = r.y - totalH * (t0 + 1f / TRAIL);
                float alpha = fade * (1f - t0) * 0.85f;
                GUI.color = new Color(c.r, c.g, c.b, alpha);
                GUI.DrawTexture(new Rect(centerX, bot, frontW, top - bot + 1f), WhiteTex());
            }
            GUI.color = Color.white;
        }

        // MIDI → 键盘字母（按 Z 行、A 行、Q 行、数字行的顺序找精确命中）
        static string KeyLabel(int midi)
        {
            try
            {
                // rel is the semitone above the window base. A note below the base, or one no row
                // contains, gets an empty label. The first matching row wins, so rel 24 is labeled
                // K from the A row rather than Q.
                int rel = midi - PianoBaseMidi - _octave * 12;
                if (rel < 0) return "";
                string k = Exact(WhiteRowZ, WhiteSemiZ, rel); if (k != null) return k;
                k = Exact(WhiteRowA, WhiteSemiA, rel); if (k != null) return k;
                k = Exact(WhiteRowQ, WhiteSemiQ, rel); if (k != null) return k;
                k = Exact(BlackRow, BlackSemi, rel); if (k != null) return k;
            }
            catch { }
            return "";
        }

        // 这一行里相对半音正好等于 rel 的键
        static string Exact(string row, int[] semis, int rel)
        {
            // Stops at the shorter of the two arrays; letters come back in upper case, and digits
            // are unchanged.
            for (int i = 0; i < semis.Length && i < row.Length; i++)
                if (semis[i] == rel) return row[i].ToString().ToUpperInvariant();
            return null;
        }

        // 这一行里与 rel 相差 0~6 个整八度的键
        static string MatchRow(string row, int[] semis, int rel, int baseSemi)
        {
            for (int i = 0; i < semis.Length && i < row.Length; i++)
            {
                int d = rel - semis[i];
                if (d < 0 || d % 12 != 0) continue;
                if (d / 12 > 6) continue;
                return row[i].ToString().ToUpperInvariant();
            }
            return null;
        }

        // 同上
        static string MatchRow(string row, int[] semis, int rel)
        {
            for (int i = 0; i < semis.Length && i < row.Length; i++)
            {
                int d = rel - semis[i];
                if (d < 0 || d % 12 != 0) continue;
                if (d / 12 > 6) continue;
                return row[i].ToString().ToUpperInvariant();
            }
            return null;
        }

        // 第 whiteIndex 个白键的音名
        static string NoteNameOf(int whiteIndex)
        {
            int oct = whiteIndex / 7;
            int i = whiteIndex % 7;
            return NoteName(PianoBaseMidi + _octave * 12 + oct * 12 + WhiteOffsets[i]);
        }

        static string NoteName(int midi)
        {
            // The double modulo keeps the pitch class in 0..11 even for negative input, and the
            // octave is midi/12 - 1; for example, 61 gives C#4.
            int semi = ((midi % 12) + 12) % 12;
            int o = midi / 12 - 1;   // MIDI 60 = C4
            return NoteNames[semi] + o;
        }

        // =================================================================
        // 按键 → MIDI → 演奏；, . 调整八度（0..6）
        // =================================================================
        static bool HandlePlayKey(Event e)
        {
            if (e.keyCode == KeyCode.Comma)
            {
                // Octave keys return false, but OnGUI consumes the event anyway.
                _octave = Mathf.Max(0, _octave - 1);
                Log.LogInfo("[钢琴] 八度=" + _octave);
                return false;
            }
            if (e.keyCode == KeyCode.Period)
            {
                // At the top window (6) the base is 120, so Z gives 120, and anything above 121 is
                // refused by PlayNote.
                _octave = Mathf.Min(6, _octave + 1);
                Log.LogInfo("[钢琴] 八度=" + _octave);
                return false;
            }

            string ch = CharFor(e.keyCode);
            if (ch.Length == 0) return false;
            char c = char.ToLowerInvariant(ch[0]);

            // Rows are tested in the order Z, A, Q, numbers, and since they share no characters,
            // at most one matches; for example, window 1 and 'q' give 48 + 12 + 24 = 84.
            int midi = -1;
            int ri = WhiteRowZ.IndexOf(c);
            int ra = WhiteRowA.IndexOf(c);
            int rq = WhiteRowQ.IndexOf(c);
            int rb = BlackRow.IndexOf(c);
            if (ri >= 0) midi = PianoBaseMidi + _octave * 12 + WhiteSemiZ[ri];
            else if (ra >= 0) midi = PianoBaseMidi + _octave * 12 + WhiteSemiA[ra];
            else if (rq >= 0) midi = PianoBaseMidi + _octave * 12 + WhiteSemiQ[rq];
            else if (rb >= 0) midi = PianoBaseMidi + _octave * 12 + BlackSemi[rb];
            else
            {
                if (_seenKeys <= 30) Log.LogInfo("[钢琴] 键位未映射: " + ch);
                return false;
            }

            PlayNote(midi);
            return true;
        }

        // KeyCode → 字符：字母、数字、分号、引号；其它键返回空串
        static string CharFor(KeyCode k)
        {
            if (k == KeyCode.Semicolon) return ";";
            if (k == KeyCode.Quote) return "'";
            // Relies on KeyCode.A..Z and Alpha0..Alpha9 each being consecutive enum values.
            if (k >= KeyCode.A && k <= KeyCode.Z) return ((char)('a' + (k - KeyCode.A))).ToString();
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return ((char)('0' + (k - KeyCode.Alpha0))).ToString();
            return "";
        }
        // 测试用：按原版键索引直接发声（联网时走 RPC + 转发事件）
        static void PlayByIndexRaw(int idx)
        {
            // Bypasses the MIDI mapping and plays a raw key index. In a room with a networked
            // instrument it sends the RPC to everyone, host included, and raises the relay event
            // for all others; otherwise, or if the RPC throws, it uses PlayKey.
            MovePianoToPlayer();
            if (_logic == null || _keyCount <= 0)
            {
                Log.LogWarning("[钢琴测试] 琴未就绪，无法测试");
                return;
            }
            // In truck mode the sound source stays at the truck; otherwise it is moved to the
            // player for this note.
            if (_pianoInTruck == null || !_pianoInTruck.Value)
            {
                try
                {
                    if (_grab != null && PlayerAvatar.instance != null) _grab.midPoint = PlayerAvatar.instance.transform.position;
                }
                catch { }
            }
            bool sent = false;
            if (_pianoView != null && _pianoView.ViewID != 0 && PhotonNetwork.InRoom)
            {
                try { _pianoView.RPC("MusicKeyPressedRPC", RpcTarget.All, idx, 0); sent = true; }
                catch (Exception rpcEx) { Log.LogWarning("[钢琴测试] RPC 失败: " + rpcEx.GetType().Name + " " + rpcEx.Message); }
                try
                {
                    PhotonNetwork.RaiseEvent(HostNoteEventCode, new byte[] { (byte)idx },
                        new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
                }
                catch { }
            }
            if (!sent) sent = PlayViaPlayKey(idx);
            Log.LogInfo("[钢琴测试] idx=" + idx + " 播放=" + (sent ? "成功" : "失败"));
        }

        // 测量：逐个索引 0..108 试奏，看哪个音源的音高变了，换算成实际 MIDI 写进日志
        static void MeasureRange()
        {
            try
            {
                if (_logic == null) { Log.LogWarning("[钢琴测量] 琴未就绪"); return; }
                IList keys = _keysField == null ? null : _keysField.GetValue(_logic) as IList;
                if (keys == null || keys.Count == 0) { Log.LogWarning("[钢琴测量] musicKeys 为空"); return; }
                int n = keys.Count;

                string[] names = new string[n];
                int[] bases = new int[n];
                // Each key's base MIDI number comes from its first clip's name through
                // ParseNoteMidi, which gives -1 when the name does not parse.
                for (int i = 0; i < n; i++)
                {
                    Sound s = keys[i] as Sound;
                    names[i] = s != null && s.Sounds != null && s.Sounds.Length > 0 && s.Sounds[0] != null ? s.Sounds[0].name : "?";
                    bases[i] = ParseNoteMidi(names[i]);
                }
                Log.LogInfo("[钢琴测量] 音源表: " + string.Join(", ", names));

                float[] lastPitch = new float[n];
                // Current pitches form the baseline. After each PlayKey call, the Sound whose
                // Pitch moved is taken as the one that index used, and if several moved, the last
                // one wins.
                for (int i = 0; i < n; i++)
                {
                    Sound s = keys[i] as Sound;
                    lastPitch[i] = s != null ? s.Pitch : -1f;
                }

                StringBuilder sb = new StringBuilder();
                for (int idx = 0; idx <= 108; idx++)
                {
                    PlayViaPlayKey(idx);
                    int changed = -1;
                    float newPitch = 0f;
                    for (int i = 0; i < n; i++)
                    {
                        Sound s = keys[i] as Sound;
                        if (s == null) continue;
                        if (Mathf.Abs(s.Pitch - lastPitch[i]) < 0.0001f) continue;
                        changed = i; newPitch = s.Pitch; lastPitch[i] = s.Pitch;
                    }
                    // No change means this index reused the same Sound at the same Pitch as
                    // before.
                    if (changed < 0) { sb.Append(idx + ":同前 "); continue; }
                    // Semitones come from the pitch ratio as 12 x log2(p); for example, p of about
                    // 1.189 gives 3, and a base of C3 (48) then gives 51.
                    int semi = Mathf.RoundToInt(12f * Mathf.Log(newPitch, 2f));
                    int midi = bases[changed] + semi;
                    sb.Append(idx + ":" + names[changed] + "+" + semi + "=" + midi + " ");
                    // Flushes a log line every 6 indices, after index 5, 11, 17 and so on.
                    if (idx % 6 == 5) { Log.LogInfo("[钢琴测量] " + sb.ToString()); sb.Length = 0; }
                }
                if (sb.Length > 0) Log.LogInfo("[钢琴测量] " + sb.ToString());
                Log.LogInfo("[钢琴测量] 完成");
            }
            catch (Exception e) { Log.LogWarning("[钢琴测量] 异常: " + e.GetType().Name + " " + e.Message); }
        }

        // 音源名最后一个 "_" 之后的部分（如 C#3）→ MIDI；解析不了返回 -1
        internal static int ParseNoteMidi(string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name)) return -1;
                int us = name.LastIndexOf('_');
                string seg = us >= 0 ? name.Substring(us + 1) : name;
                // The octave must be a single trailing digit, and the rest must be exactly a note
                // name with an optional sharp; for example, "Key_C#3" gives seg "C#3", semi 1 and
                // octave 3, so 12 x 4 + 1 = 49. Flats or lower-case names return -1.
                int oct = seg[seg.Length - 1] - '0';
                string kind = seg.Substring(0, seg.Length - 1);
                int semi;
                switch (kind)
                {
                    case "C": semi = 0; break; case "C#": semi = 1; break;
                    case "D": semi = 2; break; case "D#": semi = 3; break;
                    case "E": semi = 4; break;
                    case "F": semi = 5; break; case "F#": semi = 6; break;
                    case "G": semi = 7; break; case "G#": semi = 8; break;
                    case "A": semi = 9; break; case "A#": semi = 10; break;
                    case "B": semi = 11; break;
                    default: return -1;
                }
                return 12 * (oct + 1) + semi;
            }
            catch { return -1; }
        }

        // 按时间表演奏一首曲子；_songPlaying 置 false 即停止
        static IEnumerator PlaySong(Song song)
        {
            if (song == null) yield break;
            _songPlaying = true;
            _songPlayingName = song.Name;

            // 键盘八度对齐曲子最低音
            try
            {
                // Picks the window holding the lowest note: a lowest note of 55 gives (55-48)/12 =
                // 0, and 72 gives 2, clamped to 0..6. A song with no notes leaves mn at 127 and
                // selects window 6.
                int mn = 127;
                for (int i = 0; i < song.Notes.Count; i++)
                    if (song.Notes[i].Midi < mn) mn = song.Notes[i].Midi;
                int oct = Mathf.Clamp((mn - PianoBaseMidi) / 12, 0, 6);
                if (oct != _octave) { _octave = oct; Log.LogInfo("[钢琴] 键盘八度自动切到 " + oct + "（对齐曲子最低音）"); }
            }
            catch { }

            Log.LogInfo("[钢琴] 开始演奏: " + song.Name + "（" + song.Notes.Count + " 个音，时长 " + song.Duration.ToString("F1") + "s）");
            float start = Time.unscaledTime;
            int next = 0;
            // Notes play in list order, timed against real time from start; a note whose Time is
            // not later than the previous one is already due and plays on the next pass without
            // waiting.
            while (_songPlaying && next < song.Notes.Count)
            {
                NoteEvent ev = song.Notes[next];
                float due = start + ev.Time;
                // Waits frame by frame in unscaled time and checks the stop flag each frame, so a
                // stop takes effect within one frame.
                while (Time.unscaledTime < due)
                {
                    if (!_songPlaying) break;
                    yield return null;
                }
                if (!_songPlaying) break;
                // 同一时刻的音（和弦）一起按下
                PlayNote(ev.Midi);
                int j = next + 1;
                // Notes within 1 ms of this one sound in the same frame as a chord, and next then
                // moves past them.
                while (j < song.Notes.Count && song.Notes[j].Time <= ev.Time + 0.001f)
                {
                    PlayNote(song.Notes[j].Midi);
                    j++;
                }
                next = j;
            }
            // Clears the flag whether the song ended on its own or was stopped.
            _songPlaying = false;
            Log.LogInfo("[钢琴] 演奏结束: " + song.Name);
        }

        // 试奏 idx 0,6,12…108，每 0.4 秒一个
        static IEnumerator TestScale()
        {
            Log.LogInfo("[钢琴测试] 开始：idx 0,6,12,...,108（每 0.4 秒一个，注意听音高变化）");
            // 19 indices (0, 6, ..., 108) are played 0.4 s apart, about 7.6 s in all;
            // WaitForSecondsRealtime keeps the spacing even when game time is scaled.
            for (int idx = 0; idx <= 108; idx += 6)
            {
                PlayByIndexRaw(idx);
                yield return new WaitForSecondsRealtime(0.4f);
            }
            Log.LogInfo("[钢琴测试] 结束");
        }

        // 演奏一个音符（MIDI 48..121），换算成原版键索引后发声
        static void PlayNote(int midi)
        {
            // 琴没就绪就没法演奏 → 最多记 3 次
            if (_logic == null || _keyCount <= 0)
            {
                if (_notReadyLogged < 3) { _notReadyLogged++; Log.LogWarning("[钢琴] 琴未就绪（logic=" + (_logic != null) + " 键数=" + _keyCount + "）"); }
                return;
            }
            // Only MIDI 48..121 is accepted; notes outside that range are dropped, and they are
            // logged while _played is under 5.
            if (midi < PianoBaseMidi || midi > PianoMaxMidi)
            {
                if (_played < 5) { _played++; Log.LogWarning("[钢琴] 超出音域：MIDI=" + midi + "（可用 " + PianoBaseMidi + "~" + PianoMaxMidi + "）"); }
                return;
            }
            // MIDI → 键索引：每 4 个半音一组，组号上限为 乐器八度数×3-1，
            // 索引 = 八度数×组号 + 组内偏移
            int m = midi - PianoBaseMidi;
            int instrOct = InstrOct();
            int keyLimit = InstrKeyLimit();
            // Worked example for piano (6 octaves): MIDI 61 gives m 13, group 3 and sem 1, so idx
            // = 6 x 3 + 1 = 19. Each 4-semitone group starts at a multiple of the octave count.
            int group = m / 4;
            int maxGroup = instrOct * 3 - 1;
            // The cap puts the top notes into the last group with a larger sem: piano MIDI 121
            // gives group 18, capped to 17, with sem 5 and idx 107, the last valid index. Guitar
            // (4 octaves) caps at group 11, so its highest playable note is 95 (idx 47), and 96
            // gives idx 48, which is refused below.
            if (group > maxGroup) group = maxGroup;
            int sem = midi - (PianoBaseMidi + 4 * group);
            int idx = instrOct * group + sem;
            if (idx < 0 || idx >= keyLimit)
            {
                if (_played < 5) { _played++; Log.LogWarning("[钢琴] 索引越界：MIDI=" + midi + " idx=" + idx + " 上限=" + keyLimit); }
                return;
            }
            _played++;
            // The effect is recorded before any sound path is tried, so it shows even if playback
            // then fails.
            FxHit(midi);
            if (_played <= 10 || _played % 15 == 0)
                Log.LogInfo("[钢琴] 演奏 " + NoteName(midi) + " (MIDI " + midi + " → idx " + idx + ") 第 " + _played + " 次");

            bool local = false;

            // 客机模式提示（只记一次）
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && !_nonHostLocalLogged)
            {
                _nonHostLocalLogged = true;
                Log.LogInfo("[钢琴] 客机模式：本机发声 + 音符经房主中继（房主需安装本模组才能让所有人听到）");
            }

            // 按键前先把钢琴放到位
            MovePianoToPlayer();
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && !_nonHostWarned)
            {
                _nonHostWarned = true;
                Log.LogWarning("[钢琴] 你是客机：原版 RPC 会被 MasterOnlyRPC 拒绝 → 只有你自己能听到（本地2D）。要让别人听到，需房主也安装本模组。");
            }
            // 声音定位到演奏者
            try
            {
                if (_grab != null && PlayerAvatar.instance != null)
                    _grab.midPoint = PlayerAvatar.instance.transform.position;
            }
            catch { }
            // 1) 联网房主：用原版广播；否则本机 PlayKey，客机另外把音符发给房主
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient
                && _pianoView != null && _pianoView.ViewID != 0 && _useVanillaRpc != null && _useVanillaRpc.Value)
            {
                try
                {
                    // RpcTarget.All also runs the RPC on the host itself, which is why this path
                    // counts as local playback.
                    _pianoView.RPC("MusicKeyPressedRPC", RpcTarget.All, idx, 0);
                    local = true;
                }
                catch (Exception rpcEx)
                {
                    if (!_rpcFailLogged) { _rpcFailLogged = true; Log.LogWarning("[钢琴] 原版 RPC 失败：" + rpcEx.GetType().Name + " " + rpcEx.Message); }
                }
            }
            else
            {
                // A host with the vanilla RPC option off also lands here; since it is not a client
                // it sends nothing and only plays through PlayKey.
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) SendNoteToHost(idx);  // 告诉房主去广播
                if (PlayViaPlayKey(idx)) local = true;  // 本机自己也听得到
            }
            // 2) 备用：本地 2D 再播一遍
            if (!local || (_localAlways != null && _localAlways.Value)) PlayLocal(idx);
        }

        // 备用：在本机从琴键 Sound 里取 AudioClip，用本机一台 AudioSource 播放
        static void PlayLocal(int idx)
        {
            try
            {
                IList keys = _keysField == null ? null : _keysField.GetValue(_logic) as IList;
                // The index is split the same way PlayNote built it: idx / octave count selects
                // the Sound, and idx % octave count gives the semitone offset. For example, piano
                // idx 19 selects key 3 with pitch 2^(1/12), about 1.059.
                if (keys == null || idx < 0 || idx / InstrOct() >= keys.Count) { V("本地播放：键列表不可用"); return; }
                Sound snd = keys[idx / InstrOct()] as Sound;
                if (snd == null) { V("本地播放：Sound 为空"); return; }
                AudioClip clip = null;
                // A random variant is picked when the Sound lists several clips; Random.Range with
                // ints excludes the upper bound, so every pick is a valid index.
                if (snd.Sounds != null && snd.Sounds.Length > 0)
                    clip = snd.Sounds[UnityEngine.Random.Range(0, snd.Sounds.Length)];
                if (clip == null && snd.Source != null) clip = snd.Source.clip;
                if (clip == null)
                {
                    if (_played <= 3) Log.LogWarning("[钢琴] 本地播放失败：该键没有 clip");
                    return;
                }

                if (_localAudio == null)
                {
                    GameObject go = new GameObject("SimplePiano_LocalAudio");
                    // DontDestroyOnLoad keeps the source alive across scene changes, so it is
                    // created once per session.
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _localAudio = go.AddComponent<AudioSource>();
                    _localAudio.spatialBlend = 0f;  // 2D
                    _localAudio.playOnAwake = false;
                }
                // With spatialBlend 0 the position has no effect on what is heard.
                _localAudio.transform.position = PlayerAvatar.instance != null ? PlayerAvatar.instance.transform.position : Vector3.zero;
                _localAudio.pitch = Mathf.Pow(2f, (idx % InstrOct()) / 12f);
                // Config allows up to 1.5, but Clamp01 caps the volume applied here at 1.
                _localAudio.volume = Mathf.Clamp01(_volume == null ? 0.8f : _volume.Value);
                // PlayOneShot lets overlapping notes ring together on this one source.
                _localAudio.PlayOneShot(clip);
                V("本地播放 " + clip.name);
            }
            catch (Exception e) { V("本地播放异常: " + e.Message); }
        }
    }
}
