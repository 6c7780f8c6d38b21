/*
 * Builds the cards of a guide book fluently and renders each one as plain text lines. Each card
 * setter fills one optional part and returns the same card. Render writes the title, key line,
 * hold timeline, text, target, taught skill names and goal checkbox, each only when set. GuideCap
 * modifiers return changed copies, so one cap can be joined differently in two places.
 * GuideTimeline, GuideMark and GuideZone build their text through GuideText.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RoR2;

namespace GojoSatoruMod.Guide
{
    internal sealed class GuideCard
    {
        private readonly string title;
        private GuideCap[] caps;
        private string text;
        private GuideTarget target;
        private string goal;
        private Func<CharacterBody, bool> probe;
        private string[] tokens;
        private Type[] anchors;
        private GuideTimeline timeline;

        // Set once the goal's probe said yes; stays set for this body's book.
        internal bool Done { get; private set; }

        private GuideCard(string title)
        {
            this.title = title;
        }

        internal static GuideCard Of(string title) => new GuideCard(title);

        /// <summary>
        /// Each setter replaces rather than adds: calling Keys twice keeps only the second set.
        /// </summary>
        internal GuideCard Keys(params GuideCap[] keys) { caps = keys; return this; }

        internal GuideCard Say(string words) { text = words; return this; }

        internal GuideCard At(GuideTarget where) { target = where; return this; }

        internal GuideCard Do(string what, Func<CharacterBody, bool> done) { goal = what; probe = done; return this; }

        internal GuideCard Teaches(params string[] skillTokens) { tokens = skillTokens; return this; }

        internal GuideCard Anchored(Type[] componentTypes) { anchors = componentTypes; return this; }

        internal GuideCard Over(GuideTimeline hold) { timeline = hold; return this; }

        // The card applies only to a body carrying every anchored component.
        internal bool AppliesTo(CharacterBody body)
        {
            // With no anchors every body qualifies, null included; with any anchor, a null body
            // fails.
            if (anchors == null) return true;
            foreach (Type type in anchors)
            {
                if (!body || !body.GetComponent(type)) return false;
            }

            return true;
        }

        // Returns true the first time the goal is reached.
        internal bool Check(CharacterBody body)
        {
            // Once Done is set the probe is never called again, and a card without a probe can
            // never complete.
            if (Done || probe == null || !probe(body)) return false;
            Done = true;
            return true;
        }

        internal string Title => GuideText.Expand(title);

        internal string Goal => goal;

        internal string Render(CharacterBody body)
        {
            var lines = new StringBuilder("-- ").Append(Title).Append('\n');
            if (caps != null && caps.Length > 0) lines.Append(GuideCap.Render(caps)).Append('\n');
            if (timeline != null) lines.Append(timeline.Render()).Append('\n');
            if (!string.IsNullOrEmpty(text)) lines.Append(GuideText.Expand(text)).Append('\n');
            if (target != null) lines.Append("→ ").Append(target.Describe(body)).Append('\n');
            if (tokens != null && tokens.Length > 0)
            {
                // Each token is looked up in the game's Language table at render time, so the
                // names follow the current language.
                string names = string.Join(", ", Array.ConvertAll(tokens, Language.GetString));
                lines.Append("skills: ").Append(names).Append('\n');
            }

            // The goal is printed as given, not expanded, and is ticked once Check has succeeded.
            if (goal != null) lines.Append(Done ? "[x] " : "[ ] ").Append(goal).Append('\n');
            return lines.ToString();
        }
    }

    internal enum GuideKey
    {
        Primary,
        Secondary,
        Utility,
        Special,
        Jump,
        Interact,
        Domain,
        Ascend,
        Descend,
        Utility1,
        Utility2,
        AimIn,
        AimOut,
    }

    // One key cap (or a few words) in a card's key line; Then/Plus/Or join it to the cap before.
    internal sealed class GuideCap
    {
        private string verb;
        private GuideKey key;
        private string words;
        private string label;
        private string join;

        internal static GuideCap Tap(GuideKey key) => new GuideCap { verb = "Tap", key = key };

        internal static GuideCap Hold(GuideKey key) => new GuideCap { verb = "Hold", key = key };

        internal static GuideCap Release(GuideKey key) => new GuideCap { verb = "Release", key = key };

        internal static GuideCap Dead(GuideKey key) => new GuideCap { key = key, label = "does nothing" };

        internal static GuideCap Words(string text) => new GuideCap { words = text };

        internal GuideCap Labelled(string text) => With(c => c.label = text);

        internal GuideCap Then => With(c => c.join = "then");

        internal GuideCap Plus => With(c => c.join = "+");

        internal GuideCap Or => With(c => c.join = "or");

        private GuideCap With(Action<GuideCap> change)
        {
            // The shallow copy leaves the original cap unchanged, so a base cap can be reused with
            // another join or label.
            var copy = (GuideCap)MemberwiseClone();
            change(copy);
            return copy;
        }

        private string Text()
        {
            // ?? binds looser than +, so set words replace the whole verb-and-key text; a Dead cap
            // has no verb and renders as the key name followed by "(does nothing)".
            string shown = words ?? (verb == null ? "" : verb + " ") + GuideText.KeyName(key);
            return label == null ? shown : shown + " (" + label + ")";
        }

        // "Hold Shift + Tap scroll up (farther) or ... then it flies"; unjoined caps are listed with commas.
        internal static string Render(IList<GuideCap> caps)
        {
            var line = new StringBuilder();
            for (int i = 0; i < caps.Count; i++)
            {
                // The join belongs to the later cap: Tap(Jump) then Hold(Utility).Then renders
                // "Tap … then Hold …", and the first cap's join is never used.
                if (i > 0) line.Append(caps[i].join == null ? ", " : " " + caps[i].join + " ");
                line.Append(caps[i].Text());
            }

            return line.ToString();
        }
    }

    // A hold drawn as a line: how long, what happens at marks and inside zones.
    internal sealed class GuideTimeline
    {
        internal GuideKey Key { get; set; }

        internal float Length { get; set; }

        internal GuideMark[] Marks { get; set; }

        internal GuideZone[] Zones { get; set; }

        internal string Render()
        {
            var line = new StringBuilder("hold ").Append(GuideText.KeyName(Key))
                .Append(" up to ").Append(GuideText.Seconds(Length));
            // Null marks or zones render as none.
            foreach (GuideMark mark in Marks ?? new GuideMark[0]) line.Append("; ").Append(mark.Text);
            foreach (GuideZone zone in Zones ?? new GuideZone[0]) line.Append("; ").Append(zone.Text);
            return line.ToString();
        }
    }

    internal sealed class GuideMark
    {
        internal readonly string Text;

        internal GuideMark(float at, string label)
        {
            Text = GuideText.Seconds(at) + " → " + label;
        }
    }

    internal sealed class GuideZone
    {
        internal readonly string Text;

        // The last argument is not drawn.
        internal GuideZone(float from, float to, string label, bool flag)
        {
            // Only the end goes through Seconds; the start is a bare number, so a zone from 0.5 to
            // 1.2 reads "0.5–" followed by Seconds(1.2).
            Text = GuideText.Number(from) + "–" + GuideText.Seconds(to) + ": " + label;
        }
    }
}
