using UnityEngine;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Visuals;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Boogie Woogie: Stone. Held, it aims with the arc shown and the wheel sets the range; let go, it throws.
    /// The range stays on the emitter, so a tap throws as far as the last throw did.
    /// </summary>
    public sealed class TodoThrowStoneState : BaseSkillState
    {
        private TodoBoogieWoogie woogie;
        private TodoThrowPreview preview;

        public override void OnEnter()
        {
            base.OnEnter();
            woogie = characterBody.GetComponent<TodoBoogieWoogie>();

            // The arc preview exists only for the player aiming; other copies keep it null.
            if (isAuthority)
            {
                preview = TodoThrowPreview.Attach(characterBody);
            }
        }

        public override void Update()
        {
            base.Update();

            // The wheel is read in Update because mouseScrollDelta holds one rendered frame's
            // scroll. While input is blocked, the range stays as it was.
            if (!isAuthority || !woogie || JujutsuInput.IsBlocked)
            {
                return;
            }

            float notches = Input.mouseScrollDelta.y;

            if (notches != 0f)
            {
                woogie.AimThrow(notches);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!isAuthority)
            {
                return;
            }

            if (!woogie)
            {
                outer.SetNextStateToMain();
                return;
            }

            Ray aim = GetAimRay();

            // While the third skill stays held, the state keeps aiming and returns each tick. The
            // first tick without it throws.
            if (inputBank && inputBank.skill3.down)
            {
                // Keeps the body turned to the aim for half a second, and renews that every held
                // tick.
                characterBody.SetAimTimer(0.5f);

                if (preview)
                {
                    preview.Aim(characterBody, aim, woogie.ThrowReach);
                }

                return;
            }

            // Turned to the aim first: the stone leaves from in front of him.
            Vector3 flat = Vector3.ProjectOnPlane(aim.direction, Vector3.up);

            // 0.01 is a flat length of 0.1. Aiming almost straight up or down leaves the facing as
            // it was rather than snapping to a noisy direction.
            if (characterDirection && flat.sqrMagnitude > 0.01f)
            {
                characterDirection.forward = flat.normalized;
            }

            // The range is read on release, so wheel changes made while holding take effect.
            woogie.PlaceStone(TodoBoogieWoogie.ThrowDestination(aim, woogie.ThrowReach));
            JujutsuSfxAssets.PlayLightWhoosh(characterBody.corePosition, 0.55f);
            outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Also runs when the state is interrupted, so the arc never outlives the aim.
            if (preview)
            {
                preview.Hide();
            }

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
