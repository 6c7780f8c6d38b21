/*
 * Formats numbers and key names for guide text. Expand swaps braced placeholders for key names
 * through KeyName. Configurable keys are read from their config entries each time KeyName runs, so
 * text built later follows a changed setting.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RoR2;

namespace GojoSatoruMod.Guide
{
    // Numbers and key names as the guide prints them, and its placeholders turned into them.
    internal static class GuideText
    {
        /// <summary>
        /// Matches braces around a letters-and-digits name, optionally followed by a colon and text
        /// with no braces; group 1 holds everything inside the braces.
        /// </summary>
        private static readonly Regex placeholder = new Regex(@"\{([A-Za-z0-9]+(?::[^{}]+)?)\}");

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark in any locale; "0.##" allows at most two
        /// decimals and no trailing zeros, so 1.234 gives "1.23" and 3 gives "3".
        /// </summary>
        internal static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        internal static string Seconds(float value) => Number(value) + " s";

        internal static string Metres(float value) => Number(value) + " m";

        // {Primary} ... {ScrollDown} become key names, {Skill:TOKEN} the skill's name; unknown ones stay as written.
        internal static string Expand(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return placeholder.Replace(text, match =>
            {
                string name = match.Groups[1].Value;
                // "Skill:" is six characters, so Substring(6) leaves just the language token.
                if (name.StartsWith("Skill:")) return Language.GetString(name.Substring(6));
                // Placeholder names differ from the enum's names; for example {Stance} maps to
                // GuideKey.Ascend, which KeyName prints from the stance key setting.
                GuideKey? key = name switch
                {
                    "Primary" => GuideKey.Primary,
                    "Secondary" => GuideKey.Secondary,
                    "Utility" => GuideKey.Utility,
                    "Special" => GuideKey.Special,
                    "Jump" => GuideKey.Jump,
                    "Side1" => GuideKey.Utility2,
                    "Side2" => GuideKey.Interact,
                    "Stance" => GuideKey.Ascend,
                    "Domain" => GuideKey.Utility1,
                    "Rct" => GuideKey.Descend,
                    "ScrollUp" => GuideKey.AimOut,
                    "ScrollDown" => GuideKey.AimIn,
                    _ => null,
                };
                // An unknown name returns the whole match, braces included.
                return key.HasValue ? KeyName(key.Value) : match.Value;
            });
        }

        internal static string KeyName(GuideKey key)
        {
            switch (key)
            {
                case GuideKey.Primary: return "M1";
                case GuideKey.Secondary: return "M2";
                case GuideKey.Utility: return "Shift";
                case GuideKey.Special: return "R";
                case GuideKey.Jump: return "Space";
                // This reads the current setting, which is F unless it has been changed.
                case GuideKey.Utility2: return JujutsuInput.Describe(JujutsuConfig.SideSkill1Key);
                case GuideKey.Interact: return JujutsuInput.Describe(JujutsuConfig.SideSkill2Key);
                case GuideKey.Ascend: return JujutsuInput.Describe(JujutsuConfig.StanceKey);
                case GuideKey.Utility1: return JujutsuInput.Describe(JujutsuConfig.DomainKey);
                case GuideKey.Descend: return JujutsuInput.Describe(JujutsuConfig.RctKey);
                // AimIn is what {ScrollDown} maps to, so the two names line up.
                case GuideKey.AimIn: return "scroll down";
                case GuideKey.AimOut: return "scroll up";
                // Todo's clap cards put Domain before the clap key ("aim, then clap"); Gojo's domain key is Utility1.
                default: return "aim";
            }
        }
    }
}
