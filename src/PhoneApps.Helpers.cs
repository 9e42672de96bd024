/*
 * Wrappers that read game values and fall back on failure, plus the medal colors for the podium.
 */
using System;
using Il2CppInterop.Runtime;
using UnityEngine;
using Nivalis;
using Nivalis.UI;
using Nivalis.UI.InGameMenu;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.GhostSystem.Ai;

namespace NivalisPhone
{
    // apps small helpers
    internal static partial class Apps
    {
        // value read
        internal static T Safe<T>(Func<T> f, T fallback = default)
        {
            // Returns the fallback when the getter throws or gives null. SafeInt, SafeFloat and
            // SafeBool give 0, 0 and false when the getter throws.
            try { var v = f(); return v == null ? fallback : v; } catch { return fallback; }
        }
        private static int SafeInt(Func<int> f) { try { return f(); } catch { return 0; } }
        private static float SafeFloat(Func<float> f) { try { return f(); } catch { return 0f; } }
        private static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }
        private static readonly Color Silver = new Color(0.78f, 0.82f, 0.9f);
        private static readonly Color Bronze = new Color(0.86f, 0.55f, 0.32f);
    }
}
