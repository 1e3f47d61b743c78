// The start: a stand-in for the game with BepInEx, doing their part and no more. It builds a running,
// generated level (the player, the truck's spawn point, a locked cursor, the four instruments as
// Resources prefabs), loads Minimap, MoreUIPanel (with --moreui) and SimplePiano in that order, then
// runs one 20 ms frame after each command read from standard input (see the README).
// Usage: Host [--config DIR] [--room single|host|client] [--moreui]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

static class Program
{
    const float FrameSeconds = 0.02f;

    // The game's instruments: Resources path, clip name prefix, Sounds (one per 4 semitones from C3), octaves
    static readonly string[] InstrumentPaths = { "Valuables/05 Wide/Valuable Manor Piano", "Valuables/04 Big/Valuable Arctic Guitar", "Valuables/06 Tall/Valuable Manor Harp", "Valuables/04 Big/Valuable Desert Banjo" };
    static readonly string[] ClipPrefixes = { "Piano", "Guitar", "Harp", "Banjo" };
    static readonly int[] SoundCounts = { 18, 12, 15, 8 };
    static readonly int[] Octaves = { 6, 4, 5, 4 };
    static readonly string[] NoteNames = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

    static bool moreUi;

    static void Main(string[] args)
    {
        int c = Array.IndexOf(args, "--config"), r = Array.IndexOf(args, "--room");
        string room = r >= 0 ? args[r + 1] : "single";
        moreUi = args.Contains("--moreui");
        BepInEx.Paths.ConfigPath = Path.GetFullPath(c >= 0 ? args[c + 1] : Path.Combine("BepInEx", "config"));
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        PhotonNetwork.InRoom = room != "single";
        // Photon's room state is set here directly, with no connection or server; in PUN these
        // properties are read-only and follow the room the client has actually joined.
        PhotonNetwork.IsMasterClient = room == "host";
        // The room's other players: the master is actor 1, a client actor 2, and actor 3 one more client
        if (room != "single") PhotonNetwork.PlayerListOthers = new[] { new Photon.Realtime.Player(room == "host" ? 2 : 1), new Photon.Realtime.Player(3) };
        BuildWorld();
        Console.WriteLine("[Host] level running, room=" + room + ", config=" + BepInEx.Paths.ConfigPath);

        GameObject manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Minimap.Plugin>();
        if (moreUi) LoadMoreUi(manager);
        manager.AddComponent<SimplePiano.Plugin>();

        string line;
        // Unlike the game, whose frames run on their own, time and input advance only when a
        // command is read, so nothing happens between two typed lines.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            if (line.Trim().Length > 0) Run(line.Trim());

        foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<Component>().Select(x => x.gameObject).Distinct().ToArray())
            UnityEngine.Object.Destroy(go);
        Console.WriteLine("[Host] quit");
    }

    static void BuildWorld()
    {
        GameObject game = new GameObject("Game");
        game.AddComponent<RunManager>().levelCurrent = new Level { name = "Level - Manor" };
        game.AddComponent<LevelGenerator>().Generated = true;
        game.AddComponent<InputManager>();
        game.AddComponent<CursorManager>();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        GameObject player = new GameObject("Player");
        player.transform.position = new Vector3(10f, 0f, 5f);
        player.AddComponent<PlayerAvatar>();
        player.AddComponent<PlayerController>();
        new GameObject("Truck").AddComponent<TruckSafetySpawnPoint>().transform.position = new Vector3(0f, 0f, -20f);

        for (int i = 0; i < InstrumentPaths.Length; i++)
        {
            GameObject prefab = new GameObject(InstrumentPaths[i].Substring(InstrumentPaths[i].LastIndexOf('/') + 1));
            AudioSource source = prefab.AddComponent<AudioSource>();
            MusicalValuableLogic logic = prefab.AddComponent<MusicalValuableLogic>();
            logic.numberOfOctaves = Octaves[i];
            for (int k = 0; k < SoundCounts[i]; k++)
            {
                int midi = 48 + 4 * k;
                AudioClip clip = new AudioClip { name = ClipPrefixes[i] + "_" + NoteNames[midi % 12] + (midi / 12 - 1) };
                logic.musicKeys.Add(new Sound { Sounds = new[] { clip }, Source = source });
            }
            prefab.AddComponent<PhotonView>();
            prefab.AddComponent<PhysGrabObject>();
            prefab.AddComponent<PhysGrabObjectGrabArea>();
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<Collider>();
            prefab.AddComponent<Renderer>();
            Resources.Register(InstrumentPaths[i], prefab);
        }
        // A piano lying in the level as loot: networked, but not the master's hidden instrument
        UnityEngine.Object.Instantiate(Resources.Load<GameObject>(InstrumentPaths[0]), new Vector3(30f, 0f, 30f), Quaternion.identity).GetComponent<PhotonView>().ViewID = 3001;
    }

    // Kept apart so that MoreUIPanel's assembly is loaded only with --moreui
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void LoadMoreUi(GameObject manager) { manager.AddComponent<MoreUIPanel.Plugin>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SetEditMode(bool on) { MoreUIPanel.Plugin.EditMode = on; }

    static void Run(string line)
    {
        Console.WriteLine("> " + line);
        string[] w = line.Split(' ', 2);
        string arg = w.Length > 1 ? w[1].Trim() : "";
        List<KeyCode> keys = new List<KeyCode>();
        List<UnityEngine.Event> events = new List<UnityEngine.Event>();
        KeyCode key;
        switch (w[0])
        {
            case "wait":
                int frames = (int)Math.Round(float.Parse(arg, CultureInfo.InvariantCulture) / FrameSeconds);
                // The loop stops one short because Run ends with one more frame: wait 0.1 gives
                // round(0.1 / 0.02) = 5, so four frames here plus the one at the end, 0.1 s of
                // unscaledTime in all.
                for (int i = 1; i < frames; i++) Engine.Frame(FrameSeconds, keys, events);
                break;
            case "click":
                KeyValuePair<string, Rect> button = GUI.Drawn.FirstOrDefault(d => d.Key == "Button " + arg);
                if (button.Key == null) { Console.WriteLine("[Host] no button drawn with the text " + arg); break; }
                Vector2 at = new Vector2(button.Value.x + button.Value.width / 2f, button.Value.y + button.Value.height / 2f);
                events.Add(Mouse(EventType.MouseDown, at));
                events.Add(Mouse(EventType.MouseUp, at));
                break;
            case "drag":
                float[] p = arg.Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                events.Add(Mouse(EventType.MouseDown, new Vector2(p[0], p[1])));
                events.Add(Mouse(EventType.MouseDrag, new Vector2(p[2], p[3])));
                events.Add(Mouse(EventType.MouseUp, new Vector2(p[2], p[3])));
                break;
            case "screen":
                foreach (KeyValuePair<string, Rect> d in GUI.Drawn) Console.WriteLine("[Screen] " + d.Key.Replace("\n", " | ") + " " + d.Value);
                break;
            case "level":
                RunManager.instance.levelCurrent = arg == "none" ? null : new Level { name = arg };
                break;
            case "editmode":
                if (moreUi) SetEditMode(arg == "on");
                else Console.WriteLine("[Host] MoreUIPanel is not loaded (start with --moreui)");
                break;
            case "event":
                string[] e = arg.Split(' ');
                // From the master when this one is a client, else from the client, actor 2
                PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = byte.Parse(e[0]), CustomData = new[] { byte.Parse(e[1]) }, Sender = PhotonNetwork.IsMasterClient ? 2 : 1 });
                break;
            case "hostpiano":
                GameObject piano = UnityEngine.Object.Instantiate(Resources.Load<GameObject>(InstrumentPaths[0]), new Vector3(0f, -4000f, 0f), Quaternion.identity);
                piano.GetComponent<PhotonView>().ViewID = 2001;
                piano.GetComponent<PhotonView>().InstantiationData = new object[] { "SimplePiano" };   // as the master's plug-in spawns it
                Console.WriteLine("[Host] the master's networked piano arrived, ViewID=2001");
                break;
            case "input":
                if (!TryKey(arg, keys, events)) { Console.WriteLine("[Host] unknown key " + arg); break; }
                Engine.Frame(FrameSeconds, keys, events);
                key = keys[0];
                InputManager im = InputManager.instance;
                Console.WriteLine("[Host] InputManager: KeyDown(" + key + ")=" + im.KeyDown(key) + " GetMovementX=" + im.GetMovementX()
                    + " GetMovement=" + im.GetMovement() + "; player input disabled=" + PlayerController.instance.InputDisabled
                    + "; cursor " + Cursor.lockState + (Cursor.visible ? " visible" : " hidden") + ", unlockTimer "
                    + typeof(CursorManager).GetField("unlockTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(CursorManager.instance));
                // Returns early because this key's frame already ran above, so the shared frame at
                // the end is skipped and the key is pressed in one frame only.
                return;
            default:
                if (!TryKey(line, keys, events)) Console.WriteLine("[Host] unknown command " + line);
                break;
        }
        Engine.Frame(FrameSeconds, keys, events);
    }

    static UnityEngine.Event Mouse(EventType type, Vector2 at)
    {
        return new UnityEngine.Event { type = type, button = 0, mousePosition = at };
    }

    // A KeyCode name (LeftBracket, Alpha1, Return, F9) or one character (z, 1, [, ;, ', ",", .)
    static bool TryKey(string text, List<KeyCode> keys, List<UnityEngine.Event> events)
    {
        KeyCode key;
        char ch = text.Length == 1 ? char.ToLowerInvariant(text[0]) : '\0';
        string symbols = "[;',.";
        KeyCode[] symbolKeys = { KeyCode.LeftBracket, KeyCode.Semicolon, KeyCode.Quote, KeyCode.Comma, KeyCode.Period };
        if (ch >= 'a' && ch <= 'z') key = KeyCode.A + (ch - 'a');
        else if (ch >= '0' && ch <= '9') key = KeyCode.Alpha0 + (ch - '0');
        else if (ch != '\0' && symbols.IndexOf(ch) >= 0) key = symbolKeys[symbols.IndexOf(ch)];
        else if (!Enum.TryParse(text, true, out key) || text.All(char.IsDigit)) return false;
        keys.Add(key);
        events.Add(new UnityEngine.Event { type = EventType.KeyDown, keyCode = key, character = ch });
        return true;
    }
}
