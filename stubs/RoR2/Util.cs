// Stand-in for Risk of Rain 2 (RoR2): the Util helpers, written for this project. Not the game's code.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class Util
    {
        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            return gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());
        }

        // The single client owns what it was given authority over; the server owns the rest.
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity)
        {
            if (!networkIdentity)
            {
                return false;
            }

            return networkIdentity.clientAuthorityOwner != null ? !NetworkServer.active : NetworkServer.active;
        }

        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId)
        {
            return NetworkServer.FindLocalObject(networkInstanceId);
        }

        public static bool CheckRoll(float percentChance, CharacterMaster effectiveMaster = null)
        {
            return percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;
        }
    }
}
