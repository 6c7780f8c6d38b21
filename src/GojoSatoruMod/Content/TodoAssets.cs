using RoR2;
using System.Collections;
using Object = UnityEngine.Object;
using UnityEngine;
using GojoSatoruMod;

namespace GojoSatoruMod.Content
{
    // Assets authored specifically for Todo:
    //  * the audio: Boogie Woogie clap, chatter, spawn and best-friend voice lines; and
    //  * his skill icons, drawn procedurally from simple shapes in Ink over a dark Backing.
    internal static class TodoAssets
    {
        /// <summary>
        /// Icon edge length in pixels; Draw maps pixel centres 0..127 to about -0.992..0.992 in
        /// both u and v.
        /// </summary>
        private const int Size = 128;

        private static GojoAssets.DecodedAttackSound clap;
        private const float ClapVolume = 0.6f;

        private static GojoAssets.DecodedAttackSound[] voiceLines;
        private static GojoAssets.DecodedAttackSound   bestFriend;

        // Minimum time between two chatter lines.
        private const float VoiceInterval = 12f;
        /// <summary>
        /// Starts far in the past so the first TryPlayVoice call passes the cooldown gate; it is
        /// compared against realtimeSinceStartup, so pauses or time scale don't stretch the
        /// interval.
        /// </summary>
        private static float nextVoiceAllowedTime = -1000f;

        private static readonly Color Backing = new Color(0.06f, 0.04f, 0.1f, 1f);
        private static readonly Color Ink = new Color(0.72f, 0.55f, 0.94f, 1f);

        internal static Sprite BlowIcon { get; private set; }
        internal static Sprite SlamIcon { get; private set; }
        internal static Sprite StoneIcon { get; private set; }
        internal static Sprite CycleIcon { get; private set; }
        internal static Sprite SwapIcon { get; private set; }
        internal static Sprite UltraIcon { get; private set; }
        internal static Sprite RevisedIcon { get; private set; }
        internal static Sprite StancePairIcon { get; private set; }
        internal static Sprite StanceCrowdIcon { get; private set; }
        internal static GojoAssets.DecodedAttackSound SpawnVoice { get; private set; }

        // Yields between decodes (between files, never inside one).
        internal static IEnumerator LoadSounds()
        {
            // Run as a Unity coroutine, each yield return null waits a frame, so the twelve
            // decodes spread over at least twelve frames.
            clap = GojoAssets.LoadSound("todo-boogie-woogie.mp3", 1f, "Todo");
            yield return null;
            SpawnVoice = GojoAssets.LoadSound("todo-spawn.mp3", 1f, "Todo");
            yield return null;
            bestFriend = GojoAssets.LoadSound("besto-friendo.mp3", 1f, "Todo");
            yield return null;

            string[] chatter =
            {
                "todo-voice1.mp3", "todo-voice2.mp3", "todo-voice3.mp3", "todo-voice4.mp3", "todo-voice5.mp3",
                "todo-voice6.mp3", "todo-voice7.mp3", "todo-voice8.mp3", "todo-voice9.mp3"
            };
            var lines = new GojoAssets.DecodedAttackSound[chatter.Length];
            for (int i = 0; i < chatter.Length; i++)
            {
                lines[i] = GojoAssets.LoadSound(chatter[i], 1f, "Todo");
                yield return null;
            }
            // Assigned only after all nine decodes, so until loading ends TryPlayVoice sees null
            // and returns, never a half-filled array.
            voiceLines = lines;
        }

        internal static void TryPlayVoice(Vector3 position, float chance)
        {
            if (voiceLines == null || voiceLines.Length == 0) return;
            // At most one line per VoiceInterval, then rolled against the chance.
            if (Time.realtimeSinceStartup < nextVoiceAllowedTime)        return;
            // Random.value lies in 0..1, so a chance of 1 never fails and 0 almost always does; a
            // failed roll does not start the cooldown, since the timestamp is set only after a
            // line plays.
            if (Random.value > Mathf.Clamp01(chance))                    return;
            var line = GojoAssets.PickVoice(voiceLines);
            if (line == null) return;
            GojoAssets.PlayAttackSound(line, position, 1f, 0f, "Todo", spatial: true);
            nextVoiceAllowedTime = Time.realtimeSinceStartup + VoiceInterval;
        }

        /// <summary>
        /// No cooldown or chance roll applies here, unlike TryPlayVoice.
        /// </summary>
        internal static void PlayBestFriend(Vector3 position)
            => GojoAssets.PlayAttackSound(bestFriend, position, 1f, 0f, "Todo", spatial: true);

        /// <summary>
        /// Passes no spatial argument, unlike the voice methods, and plays at ClapVolume of 0.6.
        /// </summary>
        internal static void PlayClap(Vector3 position)
            => GojoAssets.PlayAttackSound(clap, position, ClapVolume, 0.08f, "Todo");

        internal static void Initialize()
        {
            // Each lambda only wraps Draw; whether and when it runs is left to
            // GojoAssets.LoadIcon.
            BlowIcon = GojoAssets.LoadIcon("todo-blow", () => Draw("texTodoBlow", Shape.Blow));
            SlamIcon         = GojoAssets.LoadIcon("todo-slam", () => Draw("texTodoSlam", Shape.Slam));
            StoneIcon        = GojoAssets.LoadIcon("todo-stone", () => Draw("texTodoStone", Shape.Stone));
            CycleIcon        = GojoAssets.LoadIcon("todo-cycle", () => Draw("texTodoCycle", Shape.Cycle));
            SwapIcon         = GojoAssets.LoadIcon("todo-swap", () => Draw("texTodoSwap", Shape.Swap));
            UltraIcon        = GojoAssets.LoadIcon("todo-ultra", () => Draw("texTodoUltra", Shape.Ultra));
            RevisedIcon      = GojoAssets.LoadIcon("todo-revised", () => Draw("texTodoRevised", Shape.Revised));
            StancePairIcon   = GojoAssets.LoadIcon("todo-stance-pair", () => Draw("texTodoStancePair", Shape.StancePair));
            StanceCrowdIcon  = GojoAssets.LoadIcon("todo-stance-crowd", () => Draw("texTodoStanceCrowd", Shape.StanceCrowd));
        }

        // One 128x128 procedural icon with a cleared border.
        private static Sprite Draw(string name, Shape shape)
        {
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = name };
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[Size * Size];
            for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
            {
                // Pixel centre to -1..1: x=0 gives -0.992, x=64 gives 0.008, x=127 gives 0.992.
                // Rows are filled bottom-up as SetPixels expects, so positive v is the top of the
                // icon.
                var u = (x + 0.5f) / Size * 2f - 1f;
                var v = (y + 0.5f) / Size * 2f - 1f;
                pixels[y * Size + x] = Sample(shape, u, v);
            }
            texture.SetPixels(pixels);
            // Apply uploads the pixel array to the texture; without it the sprite would show
            // nothing drawn.
            texture.Apply();

            // Covers the whole texture, with a centre pivot and 100 pixels per unit.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "sprite" + name;
            GojoAssets.PreparePersistentSprite(sprite);
            return sprite;
        }

        private static Color Sample(Shape shape, float u, float v)
        {
            // Clears a 4-pixel frame: x=3 maps to |u|=0.945 and is cleared, x=4 maps to 0.930 and
            // is kept; on the far side 124 is cleared and 123 kept.
            if (Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)) > 0.94f) return Color.clear;
            // Inside the frame every pixel starts as Backing. Where a case uses separate ifs, a
            // later match overwrites an earlier one; in else-if chains the first match wins.
            var colour = Backing;
            switch (shape)
            {
                case Shape.Blow:
                    // A brushstroke, narrow at its start and widening toward its tip.
                    var width = 0.1f + 0.26f * (u + 0.7f);
                    // Centre line is v = 0.55u - 0.05; the width grows from 0.1 at u=-0.7 to about
                    // 0.443 at u=0.62, so the half-width goes from 0.05 to about 0.22.
                    if (u > -0.7f && u < 0.62f && Mathf.Abs(v - (u * 0.55f - 0.05f)) < width * 0.5f)
                        colour = Ink;
                    break;
                case Shape.Slam:
                    // His clap: a disc and two fading rings stepped out from it.
                    var radius = Mathf.Sqrt(u * u + (v + 0.3f) * (v + 0.3f));
                    // All three parts share the centre (0, -0.3): a disc of radius 0.17, a ring
                    // 0.33..0.47 at alpha 0.8, and a ring 0.61..0.71 at alpha 0.5.
                    if (radius < 0.17f) colour = Ink;
                    else if (Mathf.Abs(radius - 0.40f) < 0.07f) colour = new Color(Ink.r, Ink.g, Ink.b, 0.8f);
                    else if (Mathf.Abs(radius - 0.66f) < 0.05f) colour = new Color(Ink.r, Ink.g, Ink.b, 0.5f);
                    break;
                // The head is a disc of radius 0.20 at (0, -0.42) and reaches up to v=-0.22; the
                // stalk starts at -0.16, leaving a 0.06 gap.
                case Shape.Stone:
                    // A head and a stalk: the stone, thrown.
                    if (Mathf.Sqrt(u * u + (v + 0.42f) * (v + 0.42f)) < 0.20f) colour = Ink;
                    else if (Mathf.Abs(u) < 0.05f && v > -0.16f && v < 0.62f) colour = Ink;
                    break;
                case Shape.Cycle:
                    // Four dots around a centre, the first one full and the rest faded.
                    for (var i = 0; i < 4; i++)
                    {
                        // For i=0..3 this gives 45°, 135°, 225° and 315°, so the dots sit at
                        // (±0.368, ±0.368) with radius about 0.167. The full-strength i=0 dot is
                        // at the upper right.
                        var angle = Mathf.PI / 2f * i + Mathf.PI / 4f;
                        var du = u - Mathf.Cos(angle) * 0.52f;
                        var dv = v - Mathf.Sin(angle) * 0.52f;
                        if (du * du + dv * dv < 0.028f)
                            colour = i == 0 ? Ink : new Color(Ink.r, Ink.g, Ink.b, 0.55f);
                    }
                    break;
                // The upper bar spans u -0.62..0.34 at v 0.10..0.36, and the lower bar spans u
                // -0.34..0.62 at v -0.36..-0.10. Each arrowhead's half-height shrinks linearly
                // from 0.62 at u=±0.34 to 0.34 at u=±0.62.
                case Shape.Swap:
                    // Two bars and two arrowheads, pointing both ways.
                    if (v > 0.10f && v < 0.36f && u > -0.62f && u < 0.34f) colour = Ink;
                    else if (v < -0.10f && v > -0.36f && u < 0.62f && u > -0.34f) colour = Ink;
                    else if (u > 0.34f && u < 0.62f && Mathf.Abs(v - 0.23f) < (0.62f - u + 0.34f)) colour = Ink;
                    else if (u < -0.34f && u > -0.62f && Mathf.Abs(v + 0.23f) < (u + 0.62f + 0.34f)) colour = Ink;
                    break;
                case Shape.Ultra:
                    // Three bars beside a slanted block and a diamond.
                    for (var i = 0; i < 3; i++)
                    {
                        // For i=0,1,2 the bars centre at v -0.165, 0 and 0.165, with left ends at
                        // -0.6, -0.8 and -0.6. The middle bar is the longest and the only one at
                        // full alpha.
                        var barOffset = -0.30f + i * 0.30f;
                        var left = -0.8f + Mathf.Abs(i - 1) * 0.2f;
                        if (u > left && u < 0.02f && Mathf.Abs(v - barOffset * 0.55f) < 0.062f)
                            colour = new Color(Ink.r, Ink.g, Ink.b, i == 1 ? 1f : 0.6f);
                    }
                    // The block is 0.40 tall around v = 0.30u - 0.06; the diamond is the |du|+|dv|
                    // < 0.34 region around (0.56, 0.14), trimmed by the box limits.
                    if (u > 0.06f && u < 0.52f && Mathf.Abs(v - (u * 0.30f - 0.06f)) < 0.20f)
                        colour = Ink;
                    else if (u > 0.44f && u < 0.78f && v > -0.10f && v < 0.40f
                          && Mathf.Abs(u - 0.56f) + Mathf.Abs(v - 0.14f) < 0.34f)
                        colour = Ink;
                    break;
                // Pair and crowd share this code; the shape check adds the four fainter dots, at
                // (±0.30, ±0.34), only for StanceCrowd.
                case Shape.StancePair:
                case Shape.StanceCrowd:
                    // Two dots for the pair; the crowd adds four fainter ones between them.
                    if (Dot(u, v, -0.58f, 0f) || Dot(u, v, 0.58f, 0f))
                        colour = Ink;
                    else if (shape == Shape.StanceCrowd
                          && (Dot(u, v, -0.30f, 0.34f) || Dot(u, v, -0.30f, -0.34f)
                           || Dot(u, v, 0.30f, 0.34f) || Dot(u, v, 0.30f, -0.34f)))
                        colour = new Color(Ink.r, Ink.g, Ink.b, 0.62f);
                    break;
                case Shape.Revised:
                    // A dot, an arc, a block, and three short slashes radiating from the dot.
                    var cu = u + 0.5f;                       // the dot's own frame
                    var cv = v - 0.48f;
                    // The arc's radius is measured from (-0.5, -0.3), not from the dot at (-0.5,
                    // 0.48). The u and v limits keep only its upper-right quarter, with a band
                    // 0.78 ±0.055.
                    var r = Mathf.Sqrt(cu * cu + (v + 0.3f) * (v + 0.3f));
                    if (Dot(u, v, -0.5f, 0.48f))
                        colour = Ink;
                    else if (u > -0.5f && v > -0.3f && Mathf.Abs(r - 0.78f) < 0.055f)
                        colour = Ink;
                    else if (u > 0.12f && u < 0.66f && v > -0.62f && v < -0.24f)
                        colour = Ink;
                    else
                    {
                        for (var i = 0; i < 3; i++)
                        {
                            // Slashes point at 100°, 135° and 170° from the dot centre. "along"
                            // projects onto that direction and "across" is the distance from it,
                            // so each slash runs 0.22..0.40 out, just past the dot's radius of
                            // about 0.179, and is 0.07 wide. Slashes are drawn only where no
                            // earlier part matched.
                            var angle = Mathf.Deg2Rad * (100f + i * 35f);
                            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                            var along = cu * cos + cv * sin;
                            var across = Mathf.Abs(cu * sin - cv * cos);
                            if (along > 0.22f && along < 0.40f && across < 0.035f)
                                colour = new Color(Ink.r, Ink.g, Ink.b, 0.7f);
                        }
                    }
                    break;
            }
            return colour;
        }

        /// <summary>
        /// True inside a circle of radius about 0.179 (sqrt 0.032) around (cx, cy); comparing
        /// squared distances avoids a square root.
        /// </summary>
        private static bool Dot(float u, float v, float cx, float cy)
        {
            var du = u - cx;
            var dv = v - cy;
            return du * du + dv * dv < 0.032f;
        }

        private enum Shape
        {
            Blow,
            Slam,
            Stone,
            Cycle,
            Swap,
            Ultra,
            StancePair,
            StanceCrowd,
            Revised
        }
    }
}
