using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    internal static class GojoStateUtils
    {
        // Called every fixed step of a blow: caps the walking input, so it holds however often it runs.
        internal static void SlowMovementDuringAttack(CharacterMotor motor, bool isAuthority, float factor)
        {
            if (isAuthority && motor)
            {
                motor.moveDirection = Vector3.ClampMagnitude(motor.moveDirection, factor);
            }
        }

        // Steps the body travelMetres along the flattened direction, evenly over the time before contact.
        // rootMotion is a displacement the motor adds once, as RoR2's is.
        internal static void GlideIntoBlow(CharacterMotor motor, bool isAuthority, Vector3 direction, float travelMetres,
            float fixedAge, float duration, float contactFraction)
        {
            float contact = duration * contactFraction;
            if (!isAuthority || !motor || contact <= 0f || fixedAge > contact)
            {
                return;
            }

            Vector3 flat = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            motor.rootMotion += flat * (travelMetres * Time.fixedDeltaTime / contact);
        }
    }
}
