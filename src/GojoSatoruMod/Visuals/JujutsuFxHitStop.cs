using RoR2;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxHitStop
    {
        // Holds the body's model pose for a moment. Purely visual: states, motor and clocks run on, and the world
        // clock is never slowed (slowTime is not used).
        internal static void Hold(CharacterBody body, float seconds, bool slowTime)
        {
            if (!body || seconds <= 0f) return;
            GojoModelAnimator.Find(body)?.Hold(seconds);
        }
    }
}
