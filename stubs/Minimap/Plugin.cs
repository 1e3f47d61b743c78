// Stand-in for a minimap mod that reads its hotkey straight from UnityEngine.Input: M toggles the map.
using BepInEx;
using UnityEngine;

namespace Minimap
{
    [BepInPlugin("stub.Minimap", "Minimap", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        bool shown;

        void Update()
        {
            if (!Input.GetKeyDown(KeyCode.M)) return;
            shown = !shown;
            Logger.LogInfo("map toggled: " + (shown ? "shown" : "hidden"));
        }
    }
}
