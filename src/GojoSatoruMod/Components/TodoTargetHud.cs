using GojoSatoruMod.Content;
using GojoSatoruMod.Guide;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // The local Todo's target readouts: the current mark, and in Crowd the clock that must fill before a clap
    // carries the crowd. Made once at startup, before any body exists, on an object of its own.
    internal sealed class TodoTargetHud : MonoBehaviour
    {
        /// <summary>
        /// Seconds the refusal text replaces the fill percentage.
        /// </summary>
        private const float RefusalShown = 1.5f;
        private static TodoTargetHud instance;
        private HGTextMeshProUGUI mark;
        private HGTextMeshProUGUI crowd;
        private TodoBoogieWoogie watched;
        private JujutsuStance stance;
        private int stayed;
        /// <summary>
        /// Negative infinity, so no refusal text appears before the first event.
        /// </summary>
        private float refusedAt = float.NegativeInfinity;

        internal static void Initialize()
        {
            // Later calls do nothing.
            if (instance) return;
            var host = new GameObject("TodoTargetHud");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<TodoTargetHud>();
            GuideTarget.Register("todo.mark", () => "the MARK readout");
            GuideTarget.Register("todo.crowd", () => "the CROWD clock");
        }

        private void Update()
        {
            CharacterBody body = GojoExtraSkillHud.LocalBody;
            TodoBoogieWoogie woogie = body ? body.GetComponent<TodoBoogieWoogie>() : null;
            // Re-subscribes only when the local body's component changes, including to or from
            // none.
            if (woogie != watched) Watch(woogie);

            float fill = woogie ? woogie.SweepReadyFraction : 0f;
            // A fill of 0.456 reads "CROWD 46%"; a fill of 1 reads "CROWD 100% ready".
            string clock = Time.time - refusedAt < RefusalShown
                ? $"CROWD early: {stayed} stayed"
                : $"CROWD {Mathf.RoundToInt(fill * 100f)}%" + (fill >= 1f ? " ready" : string.Empty);
            GojoExtraSkillHud.ShowLine(this, ref mark, "HUD Todo mark", woogie ? "MARK " + woogie.NameOf(woogie.Mark) : null,
                TodoLanguage.Colour, null);
            GojoExtraSkillHud.ShowLine(this, ref crowd, "HUD Todo crowd", woogie && stance && stance.Engaged ? clock : null,
                TodoLanguage.Colour, null);
        }

        private void Watch(TodoBoogieWoogie woogie)
        {
            // Unsubscribes first, so a former body no longer updates this HUD.
            if (watched) watched.SweepRefused -= Refused;
            watched = woogie;
            // Clears the refusal time so one from the previous body is not shown.
            refusedAt = float.NegativeInfinity;
            stance = woogie ? woogie.GetComponent<JujutsuStance>() : null;
            if (woogie) woogie.SweepRefused += Refused;
        }

        private void Refused(int count)
        {
            stayed = count;
            refusedAt = Time.time;
        }
    }
}
