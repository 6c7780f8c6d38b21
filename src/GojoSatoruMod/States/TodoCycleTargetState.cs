using EntityStates;
using GojoSatoruMod.Components;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Marks what is aimed at; again on it, or aiming at nothing, clears the mark. Free and instant.
    /// </summary>
    public sealed class TodoCycleTargetState : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();

            if (!isAuthority)
            {
                return;
            }

            TodoBoogieWoogie woogie = characterBody.GetComponent<TodoBoogieWoogie>();

            if (woogie)
            {
                woogie.MarkAndSeal();
            }

            outer.SetNextStateToMain();
        }
    }
}
