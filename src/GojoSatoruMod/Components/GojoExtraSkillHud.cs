using System;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Components
{
    // The side skills' keys, stock and cooldown on the HUD. It only shows them: the body's own component
    // (TodoBoogieWoogie) polls the keys and runs the skills.
    internal sealed class GojoExtraSkillHud : MonoBehaviour
    {
        /// <summary>
        /// Selects which configured key a slot shows: side skill 1 or side skill 2.
        /// </summary>
        internal enum BindKey
        {
            ExtraSkill1,
            ExtraSkill2,
        }

        // A struct, so a spawned body's slots point at that body's own skills.
        [Serializable]
        internal struct Slot
        {
            [field: SerializeField] internal GenericSkill Skill { get; set; }
            [field: SerializeField] internal Sprite Icon { get; set; }
            [field: SerializeField] internal BindKey Key { get; set; }
            [field: SerializeField] internal string ShortName { get; set; }
            [field: SerializeField] internal Color Accent { get; set; }
        }

        [SerializeField] private Slot[] slots = Array.Empty<Slot>();
        private HGTextMeshProUGUI[] texts;

        internal void Configure(params Slot[] configured) => slots = configured ?? Array.Empty<Slot>();

        private void Update()
        {
            // Sized to the slots on the first frame. One text per slot, at the same index.
            texts ??= new HGTextMeshProUGUI[slots.Length];
            // Only the local player's own body shows lines. On every other body, value stays null
            // and the lines are hidden.
            bool local = IsLocal(gameObject);
            for (int i = 0; i < slots.Length; i++)
            {
                Slot slot = slots[i];
                string value = null;
                if (local && slot.Skill)
                {
                    string key = JujutsuInput.Describe(slot.Key == BindKey.ExtraSkill1
                        ? JujutsuConfig.SideSkill1Key : JujutsuConfig.SideSkill2Key);
                    value = $"{slot.ShortName} [{key}] "
                            + (slot.Skill.stock > 0 ? "ready" : $"{slot.Skill.cooldownRemaining:F1}s");
                }
                ShowLine(this, ref texts[i], "HUD Skill " + slot.ShortName, value, slot.Accent, slot.Icon);
            }
        }

        // The local player's body (the first local user's), or null.
        internal static CharacterBody LocalBody
        {
            get
            {
                var users = LocalUserManager.readOnlyLocalUsersList;
                // Only the first local user counts. With no users, or no body, this is null.
                return users != null && users.Count > 0 ? users[0].cachedBody : null;
            }
        }

        internal static bool IsLocal(GameObject body)
        {
            CharacterBody local = LocalBody;
            return local && local.gameObject == body;
        }

        // A HUD line: a child "HUD <Area> <what>" of the owner with its text (and icon), hidden while value is null,
        // destroyed with the owner.
        internal static void ShowLine(Component owner, ref HGTextMeshProUGUI text, string name, string value,
            Color colour, Sprite icon)
        {
            if (value == null)
            {
                // Hidden rather than destroyed, so the same object is reused when the line
                // returns.
                if (text) text.gameObject.SetActive(false);
                return;
            }
            if (!text)
            {
                var holder = new GameObject(name);
                // Passing false keeps the new object's local position relative to the owner.
                holder.transform.SetParent(owner.transform, false);
                text = holder.AddComponent<HGTextMeshProUGUI>();
                // A GameObject holds one UI graphic, so the icon has a child of its own.
                if (icon)
                {
                    var iconHolder = new GameObject(name + " Icon");
                    iconHolder.transform.SetParent(holder.transform, false);
                    iconHolder.AddComponent<Image>();
                }
            }
            text.gameObject.SetActive(true);
            text.color = colour;
            text.text = value;
            // The icon is set on every call, so a line whose icon changes, like the stance's,
            // follows it.
            Image image = text.GetComponentInChildren<Image>();
            if (image) image.sprite = icon;
        }
    }
}
