using RoR2;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxHitStop
    {
        // Holds the body's model pose for a moment. Purely visual: states, motor and clocks run on.
        // slowTime would also slow the world clock; every caller passes false, and that would touch gameplay, so it is
        // not done.
        internal static void Hold(CharacterBody body, float seconds, bool slowTime)
        {
            if (!body || seconds <= 0f) return;
            GojoModelAnimator.Find(body)?.Hold(seconds);
        }
    }
}
