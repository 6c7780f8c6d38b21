using UnityEngine;
using RoR2;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// The clap. The ends, the price and every refusal are the emitter's (TodoBoogieWoogie.Swap); the state only
    /// claps, and cuts off whatever heavy attack it replaced.
    /// </summary>
    public sealed class TodoSwapState : BaseSkillState
    {
        /// <summary>
        /// Shared by every instance, so at most 12 refusals are logged per game session, not per
        /// body.
        /// </summary>
        private static int refusalsLogged;

        public override void OnEnter()
        {
            base.OnEnter();

            // Only the authority claps; other copies of the state do nothing here.
            if (!isAuthority)
            {
                return;
            }

            // Runs before the swap is tried, so a press cuts off the heavy attack even when the
            // clap is refused.
            TodoStates.ClapCancels(characterBody);

            TodoBoogieWoogie woogie = characterBody.GetComponent<TodoBoogieWoogie>();

            // With no emitter on the body there is neither a clap nor a refusal ring or log; the
            // state just returns to main.
            if (woogie && woogie.Swap())
            {
                TodoAssets.PlayClap(characterBody.corePosition);
                Remember(woogie);
            }
            else if (woogie)
            {
                Refused(woogie.LastRefusal);
            }

            // The state lasts a single tick.
            outer.SetNextStateToMain();
        }

        /// <summary>
        /// An enemy this clap moved is the one an overhead started in the air may dive at.
        /// </summary>
        private void Remember(TodoBoogieWoogie woogie)
        {
            TodoRhythm rhythm = characterBody.GetComponent<TodoRhythm>();

            if (!rhythm)
            {
                return;
            }

            // Only an enemy recorded this very frame counts. Time.time does not change within a
            // frame, so exact equality holds for this clap, and a target left over from an earlier
            // clap is forgotten.
            if (woogie.LastClappedEnemy && woogie.LastClappedEnemyAt == Time.time)
            {
                rhythm.RememberFollow(woogie.LastClappedEnemy, JujutsuTeleport.FootOf(woogie.LastClappedEnemy));
            }
            else
            {
                rhythm.ForgetFollow();
            }
        }

        private void Refused(TodoBoogieWoogie.ClapRefusal why)
        {
            // The emitter already shows an anchored, walled or unaffordable end; an empty clap gets the dark ring.
            if (why == TodoBoogieWoogie.ClapRefusal.NothingChosen || why == TodoBoogieWoogie.ClapRefusal.NoStone)
            {
                // 0.55 units in front of the body's centre.
                TodoFx.SealAt(characterBody.corePosition + characterBody.transform.forward * 0.55f, false);
            }

            if (refusalsLogged < 12)
            {
                refusalsLogged++;
                Plugin.Log.LogInfo($"clap: refused why={why} spent=0");
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
