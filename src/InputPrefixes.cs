/*
 * While the piano panel is open, these Harmony prefixes make a patched input query return false,
 * zero or a zero vector, or skip the patched method entirely. Plugin attaches them when it loads.
 */
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace SimplePiano
{
    // 输入拦截前缀：钢琴面板打开时（Plugin.PanelOpen）让被补丁的方法返回"无输入"，
    // 演奏时角色不会移动，其它模组的快捷键也不会触发；面板关闭时原方法照常执行。
    internal static class InputPrefixes
    {
        static bool IsOpen { get { return Plugin.PanelOpen; } }

        // 返回 bool / float / Vector2 的取值方法
        public static bool BoolPrefix(ref bool __result) { if (IsOpen) { __result = false; return false; } return true; }
        /// <summary>
        /// Harmony runs the original method only when a prefix returns true; returning false keeps
        /// the __result written here.
        /// </summary>
        public static bool FloatPrefix(ref float __result) { if (IsOpen) { __result = 0f; return false; } return true; }
        public static bool Vector2Prefix(ref Vector2 __result) { if (IsOpen) { __result = Vector2.zero; return false; } return true; }
        public static bool PropertyBoolPrefix(ref bool __result) { if (IsOpen) { __result = false; return false; } return true; }
        // 调用方拦截用：面板打开时整个跳过原方法
        public static bool SkipPrefix() { if (IsOpen) return false; return true; }
    }
}
