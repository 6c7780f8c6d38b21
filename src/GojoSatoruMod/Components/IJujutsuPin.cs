namespace GojoSatoruMod.Components
{
    // A component on a body root that holds something at the body's position: told when the body is moved.
    internal interface IJujutsuPin
    {
        void Reanchor();
    }
}
