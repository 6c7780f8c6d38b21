namespace GojoSatoruMod.Visuals
{
    // The role a glowing part plays in an effect; it picks the blend and the brightness ceiling.
    internal enum JujutsuFxLayer
    {
        CoreFlare,
        MeetFlash,
        EnergyArc,
        Secondary,
        Accent,
        WindingIn,
        Core,
        InsideIn,
        Outer,
        Inner
    }
}
