/*
 * Switches fall-damage immunity on and off for a body, and keeps in one shared set the bodies that
 * got the flag from this code, so switching off clears only a flag set here.
 */
using System.Collections.Generic;
using RoR2;

namespace GojoSatoruMod.States
{
    internal static class JujutsuCloseDash
    {
        // Bodies whose fall-damage immunity was given here, so turning it off never takes an innate one.
        private static readonly HashSet<CharacterBody> given = new HashSet<CharacterBody>();

        internal static void IgnoreFalls(CharacterBody body, bool on)
        {
            if (!body)
            {
                return;
            }

            const CharacterBody.BodyFlags Falls = CharacterBody.BodyFlags.IgnoreFallDamage;
            // A body that already has the flag is left alone and stays out of the set, so a later
            // off call leaves its flag in place.
            if (on && (body.bodyFlags & Falls) == 0)
            {
                body.bodyFlags |= Falls;
                given.Add(body);
            }
            else if (!on && given.Remove(body))
            {
                body.bodyFlags &= ~Falls;
            }

            // Destroyed bodies are pruned on every call, so the set does not keep them.
            given.RemoveWhere(held => !held);
        }
    }
}
