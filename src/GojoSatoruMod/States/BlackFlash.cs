using GojoSatoruMod.Content;
using GojoSatoruMod.Systems;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    // Black Flash: a rare blow that lands at 2.5 times the damage.
    internal static class BlackFlash
    {
        internal const float LandedMultiplier = 2.5f;
        // Percent chance per blow at scale 1: a plain base chance, about one blow in twenty.
        internal const float BaseChance = 5f;
        private static int landsLogged;
        private static bool landedLogged;

        internal readonly struct Prepared
        {
            internal Prepared(bool landed)
            {
                Landed = landed;
            }

            internal bool Landed { get; }

            internal float Multiplier => Landed ? LandedMultiplier : 1f;

            internal ProcChainMask ProcMask => default;
        }

        // Rolled before each blow; a body inside a Black Flash zone always lands it.
        internal static Prepared Roll(float chanceScale, CharacterBody attacker)
        {
            if (!attacker)
            {
                return new Prepared(false);
            }

            return new Prepared(BlackFlashZone.Holds(attacker) || Util.CheckRoll(BaseChance * chanceScale, attacker.master));
        }

        // What a landed flash shows and says: the character's flash voice.
        internal static void Land(Vector3 at, string characterKey)
        {
            JujutsuCharacter character = JujutsuCharacters.ForKey(characterKey);
            character?.FlashVoice?.Invoke(at);
            if (landsLogged < 12)
            {
                landsLogged++;
                Plugin.Log.LogInfo($"blackflash: land key={characterKey} at={at:F1} voice={character?.FlashVoice != null}");
            }
        }

        // What a landed flash does beyond its damage: nothing more here.
        internal static void Landed(CharacterBody attacker, Vector3 at)
        {
            if (landedLogged || !attacker)
            {
                return;
            }

            landedLogged = true;
            Plugin.Log.LogInfo($"blackflash: first landed who={attacker.GetDisplayName()} at={at:F1} multiplier=x{LandedMultiplier}");
        }

        // Whether a living body of another team is within radius of the segment from-to.
        internal static bool AnythingToHit(TeamIndex team, Vector3 from, Vector3 to, float radius)
        {
            Vector3 along = to - from;
            float sqrLength = along.sqrMagnitude;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.teamComponent || body.teamComponent.teamIndex == team
                    || !body.healthComponent || !body.healthComponent.alive)
                {
                    continue;
                }

                Vector3 point = body.corePosition;
                float t = sqrLength < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(point - from, along) / sqrLength);
                if ((point - (from + along * t)).sqrMagnitude <= radius * radius)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
