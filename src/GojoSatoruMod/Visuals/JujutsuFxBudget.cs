using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // A cap on live effect objects per kind. Nothing unregisters: destroyed objects simply stop counting.
    internal static class JujutsuFxBudget
    {
        internal enum Kind { WorldEffect }

        private static readonly int[] Caps = { 160 };
        private static readonly List<GameObject>[] live = { new List<GameObject>() };
        private static bool fullLogged;

        // How many of `wanted` new objects may be made now.
        internal static int Available(Kind kind, int wanted)
        {
            var list = live[(int)kind];
            list.RemoveAll(item => !item);
            var free = Mathf.Max(0, Caps[(int)kind] - list.Count);
            if (free < wanted && !fullLogged)
            {
                fullLogged = true;
                Plugin.Log?.LogInfo("fx: budget full kind=" + kind + " live=" + list.Count + " refused=" + (wanted - free));
            }
            return Mathf.Clamp(wanted, 0, free);
        }

        internal static void Register(GameObject item, Kind kind)
        {
            if (item) live[(int)kind].Add(item);
        }
    }
}
