// Stand-in for the MoreUIPanel mod: other mods register a drawer with it, and its OnGUI calls each
// drawer with its area. The host loads it with --moreui and switches EditMode with `editmode`.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace MoreUIPanel
{
    [BepInPlugin("stub.MoreUIPanel", "MoreUIPanel", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        static readonly Dictionary<string, KeyValuePair<Action<Rect>, Func<Rect>>> Drawers = new Dictionary<string, KeyValuePair<Action<Rect>, Func<Rect>>>();

        // true = edit mode (panels can be dragged)
        public static bool EditMode { get; set; }

        public static void RegisterDrawer(string id, Action<Rect> drawer, Func<Rect> bounds)
        {
            Drawers[id] = new KeyValuePair<Action<Rect>, Func<Rect>>(drawer, bounds);
            Console.WriteLine("[MoreUIPanel] drawer registered: " + id);
        }

        void OnGUI()
        {
            foreach (KeyValuePair<Action<Rect>, Func<Rect>> d in Drawers.Values)
                d.Key(d.Value());
        }
    }
}
