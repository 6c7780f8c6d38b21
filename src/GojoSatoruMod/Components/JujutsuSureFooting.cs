using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    internal sealed class JujutsuSureFooting : MonoBehaviour, IJujutsuPin
    {
        // A body set down by a move stops where it was set: a fall or slide from before the clap would otherwise carry
        // it on from the new spot. A launch (the motor told to leave the ground) keeps its velocity.
        public void Reanchor()
        {
            CharacterMotor motor = GetComponent<CharacterMotor>();
            if (motor && !(motor.Motor && motor.Motor.MustUnground()))
            {
                motor.velocity = Vector3.zero;
            }
        }
    }
}
