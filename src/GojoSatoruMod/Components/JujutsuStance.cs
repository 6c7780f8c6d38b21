using RoR2;
using RoR2.UI;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // A two-state toggle on the body (Todo: Pair / Crowd), flipped with the stance key by the player who controls it.
    internal sealed class JujutsuStance : MonoBehaviour
    {
        [SerializeField] private string engagedLabel;
        [SerializeField] private string idleLabel;
        [SerializeField] private Color colour;
        [SerializeField] private string owner;
        [SerializeField] private Sprite engagedIcon;
        [SerializeField] private Sprite idleIcon;
        private CharacterBody body;
        private HGTextMeshProUGUI text;

        // One process holds the one component, so the server's side of a clap reads this same state.
        internal bool Engaged { get; private set; }

        internal float ChangedAt { get; private set; }

        // The extra-keys strip entry (JujutsuNewcomers.AddStanceStrip); the HUD line shows once it is set.
        [field: SerializeField] internal string StripName { get; private set; }

        [field: SerializeField] internal string StripDescription { get; private set; }

        [field: SerializeField] internal Sprite StripIcon { get; private set; }

        internal static JujutsuStance Attach(GameObject bodyPrefab, string engagedLabel, string idleLabel, Color colour,
            string owner, Sprite engagedIcon, Sprite idleIcon)
        {
            JujutsuStance stance = bodyPrefab.AddComponent<JujutsuStance>();
            stance.engagedLabel = engagedLabel;
            stance.idleLabel = idleLabel;
            stance.colour = colour;
            stance.owner = owner;
            stance.engagedIcon = engagedIcon;
            stance.idleIcon = idleIcon;
            return stance;
        }

        internal void SetStrip(string nameToken, string descriptionToken, Sprite icon)
        {
            StripName = nameToken;
            StripDescription = descriptionToken;
            StripIcon = icon;
        }

        private void Awake() => body = GetComponent<CharacterBody>();

        private void Update()
        {
            if (!JujutsuInput.IsBlocked && body && body.isPlayerControlled && Util.HasEffectiveAuthority(gameObject)
                && JujutsuInput.GetKeyDown(JujutsuConfig.StanceKey))
            {
                Engaged = !Engaged;
                ChangedAt = Time.time;
                Plugin.Log.LogInfo($"stance: toggled owner={owner} now={(Engaged ? engagedLabel : idleLabel)}");
            }

            string value = StripName != null && GojoExtraSkillHud.IsLocal(gameObject)
                ? $"STANCE {(Engaged ? engagedLabel : idleLabel)} [{JujutsuInput.Describe(JujutsuConfig.StanceKey)}]"
                : null;
            GojoExtraSkillHud.ShowLine(this, ref text, "HUD Stance", value, colour, Engaged ? engagedIcon : idleIcon);
        }
    }
}
