/*
 * GuideTarget wraps a function from a body to a phrase, and that function runs only when Describe
 * is called. Each factory fixes one kind of phrase: a skill's name, a buff, a key slot, the stance
 * icon, the energy bar, or one looked up in a static table that HUDs fill through Register.
 * Because that lookup happens on each Describe, a HUD that registers after a card was built still
 * shows up.
 */
using System;
using System.Collections.Generic;
using RoR2;

namespace GojoSatoruMod.Guide
{
    internal enum GuideBarPart
    {
        Bar,
    }

    // What on screen a card points at, described in words when the card is shown.
    internal sealed class GuideTarget
    {
        private static readonly Dictionary<string, Func<string>> registered = new Dictionary<string, Func<string>>();

        private readonly Func<CharacterBody, string> describe;

        private GuideTarget(Func<CharacterBody, string> describe)
        {
            this.describe = describe;
        }

        internal string Describe(CharacterBody body) => describe(body);

        // A HUD registers what it draws (the Todo target HUD: "todo.mark", "todo.crowd"); the last one counts.
        internal static void Register(string id, Func<string> describe)
        {
            registered[id] = describe;
        }

        /// <summary>
        /// A missing id, a null function or a null result all read "(not on screen)".
        /// </summary>
        internal static GuideTarget Registered(string id) => new GuideTarget(_ =>
            registered.TryGetValue(id, out Func<string> describe) && describe != null
                ? describe() ?? "(not on screen)"
                : "(not on screen)");

        internal static GuideTarget BuffIcon(string id, Func<BuffDef> def) => new GuideTarget(_ =>
        {
            BuffDef buff = def?.Invoke();
            // The buff's own name is used if the def resolves; otherwise the id is. A leading "bd"
            // is cut, so "bdMark" reads "the Mark buff".
            string name = buff ? buff.name : id;
            return "the " + (name.StartsWith("bd") ? name.Substring(2) : name) + " buff";
        });

        internal static GuideTarget Skill(SkillSlot slot) => new GuideTarget(body =>
        {
            SkillLocator skills = body ? body.skillLocator : null;
            // A null body, no locator or any slot outside these four leaves the skill null and
            // takes the fallback.
            GenericSkill skill = !skills ? null
                : slot == SkillSlot.Primary ? skills.primary
                : slot == SkillSlot.Secondary ? skills.secondary
                : slot == SkillSlot.Utility ? skills.utility
                : slot == SkillSlot.Special ? skills.special
                : null;
            // For example, an empty utility slot reads "the utility skill".
            return skill && skill.skillDef
                ? Language.GetString(skill.skillDef.skillNameToken)
                : "the " + slot.ToString().ToLowerInvariant() + " skill";
        });

        internal static GuideTarget Strip(GuideKey key) =>
            new GuideTarget(_ => "the " + GuideText.KeyName(key) + " slot");

        internal static GuideTarget StripAll { get; } = new GuideTarget(_ => "the extra keys");

        internal static GuideTarget Stance { get; } = new GuideTarget(_ => "the stance icon");

        /// <summary>
        /// GuideBarPart.Bar gives "the energy bar".
        /// </summary>
        internal static GuideTarget Energy(GuideBarPart part) =>
            new GuideTarget(_ => "the energy " + part.ToString().ToLowerInvariant());
    }
}
