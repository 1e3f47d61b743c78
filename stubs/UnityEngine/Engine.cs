// Stand-in for the Unity player loop and its globals (Time, Input, Screen, Cursor, SystemInfo).
// The host calls Engine.Frame once a frame; MonoBehaviour messages (Awake, Update, OnGUI, OnDestroy)
// are found by reflection, private ones included, as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        // One frame: advance the clock, mark the pressed keys, Update every enabled MonoBehaviour,
        // step the coroutines, OnGUI once per queued event, then once for Repaint.
        public static void Frame(float seconds, IEnumerable<KeyCode> keys, IEnumerable<Event> events)
        {
            Time.unscaledTime += seconds;
            Input.Pressed = new HashSet<KeyCode>(keys);
            foreach (MonoBehaviour b in Behaviours()) Send(b, "Update");
            foreach (Coroutine c in Coroutines.ToArray())
                if (!c.Step()) Coroutines.Remove(c);
            foreach (Event e in events) Gui(e);
            GUI.Drawn.Clear();
            Gui(new Event { type = EventType.Repaint });
            Event.current = null;
        }

        static void Gui(Event e)
        {
            Event.current = e;
            foreach (MonoBehaviour b in Behaviours()) Send(b, "OnGUI");
        }

        static MonoBehaviour[] Behaviours()
        {
            return UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToArray();
        }

        // Calls a message method if the component has one; an exception is printed, as the engine logs it
        internal static void Send(Component target, string message)
        {
            MethodInfo m = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Engine] " + target.GetType().Name + "." + message + ": " + e.InnerException); }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    // Letters and digits are consecutive, as the plug-in's CharFor expects
    public enum KeyCode
    {
        None, Return, KeypadEnter, Comma, Period, Semicolon, Quote, LeftBracket, F6, F7, F9, F10,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    // A key is down, and held, in the frame the host pressed it
    public static class Input
    {
        internal static HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) { return Pressed.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return Pressed.Contains(key); }
    }

    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class SystemInfo
    {
        public static int graphicsMemorySize { get { return 8192; } }
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
