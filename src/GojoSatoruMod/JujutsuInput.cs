using BepInEx.Configuration;
using UnityEngine;

namespace GojoSatoruMod
{
    // Key polling through the config entries.
    internal static class JujutsuInput
    {
        // True while a text field has focus, so typing doesn't fire skills.
        internal static bool IsBlocked { get; set; }

        internal static bool GetKey(ConfigEntry<KeyCode> key) => key != null && Input.GetKey(key.Value);

        internal static bool GetKeyDown(ConfigEntry<KeyCode> key) => key != null && Input.GetKeyDown(key.Value);

        internal static string Describe(ConfigEntry<KeyCode> key) => key == null ? "?" : key.Value.ToString();
    }
}
