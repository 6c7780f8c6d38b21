/*
 * Keeps a two-state stance per body. The controlling player's key press flips it through Follow; a
 * client then sends a message so the server finds the body by net id and calls Follow there too.
 * Each frame the component also draws the local player's HUD line, with the state's label, its key
 * and its icon. That line stays hidden until SetStrip gives it an entry. Attach sets up the
 * labels, colour and icons on a body prefab at build time.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // A two-state toggle on the body (Todo: Pair / Crowd), flipped with the stance key by the player who controls it.
    internal sealed class JujutsuStance : MonoBehaviour
    {
        /// <summary>
        /// Serialized so that bodies cloned from the prefab keep what Attach set.
        /// </summary>
        [SerializeField] private string engagedLabel;
        [SerializeField] private string idleLabel;
        [SerializeField] private Color colour;
        [SerializeField] private string owner;
        [SerializeField] private Sprite engagedIcon;
        [SerializeField] private Sprite idleIcon;
        /// <summary>
        /// Cached in Awake. Without a CharacterBody, the key is never read.
        /// </summary>
        private CharacterBody body;
        private HGTextMeshProUGUI text;

        // Toggled on the owner's machine; the server's copy follows, since the host decides a client's crowd.
        internal bool Engaged { get; private set; }

        /// <summary>
        /// The Time.time of the last Follow on this machine, for both local toggles and received
        /// messages.
        /// </summary>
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

        /// <summary>
        /// A non-null name is what switches the HUD line on.
        /// </summary>
        internal void SetStrip(string nameToken, string descriptionToken, Sprite icon)
        {
            StripName = nameToken;
            StripDescription = descriptionToken;
            StripIcon = icon;
        }

        /// <summary>
        /// The only setter of Engaged and ChangedAt. Local toggles and server messages both come
        /// through here.
        /// </summary>
        internal void Follow(bool engaged)
        {
            Engaged = engaged;
            ChangedAt = Time.time;
        }

        private void Awake() => body = GetComponent<CharacterBody>();

        private void Update()
        {
            // The key acts only when jujutsu input is not blocked, the body is player-controlled
            // and this machine has authority over it.
            if (!JujutsuInput.IsBlocked && body && body.isPlayerControlled && Util.HasEffectiveAuthority(gameObject)
                && JujutsuInput.GetKeyDown(JujutsuConfig.StanceKey))
            {
                Follow(!Engaged);
                Plugin.Log.LogInfo($"stance: toggled owner={owner} now={(Engaged ? engagedLabel : idleLabel)}");
                // On a host, the local copy already is the server's, so only a client sends.
                if (!NetworkServer.active)
                {
                    // Carries the body's net id and the new state.
                    new JujutsuStanceMessage(GetComponent<NetworkIdentity>().netId, Engaged).Send(NetworkDestination.Server);
                }
            }

            // A null value hides the line; only the local player's body shows it.
            string value = StripName != null && GojoExtraSkillHud.IsLocal(gameObject)
                ? $"STANCE {(Engaged ? engagedLabel : idleLabel)} [{JujutsuInput.Describe(JujutsuConfig.StanceKey)}]"
                : null;
            GojoExtraSkillHud.ShowLine(this, ref text, "HUD Stance", value, colour, Engaged ? engagedIcon : idleIcon);
        }
    }

    /// <summary>
    /// Carries a body's net id and a stance state from client to server. Deserialize reads the
    /// fields in the order Serialize writes them. The parameterless constructor gives the
    /// networking layer an instance to deserialize into.
    /// </summary>
    public sealed class JujutsuStanceMessage : INetMessage
    {
        NetworkInstanceId owner;
        bool engaged;

        public JujutsuStanceMessage() { }
        public JujutsuStanceMessage(NetworkInstanceId owner, bool engaged)
        {
            this.owner = owner;
            this.engaged = engaged;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(owner);
            writer.Write(engaged);
        }

        public void Deserialize(NetworkReader reader)
        {
            owner = reader.ReadNetworkId();
            engaged = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("stance RECEIVED");
            // Acts only on the server. An unknown id, or a body without the component, leaves
            // nothing changed.
            GameObject bodyObject = NetworkServer.active ? Util.FindNetworkObject(owner) : null;
            JujutsuStance stance = bodyObject ? bodyObject.GetComponent<JujutsuStance>() : null;
            if (stance) stance.Follow(engaged);
        }
    }
}
