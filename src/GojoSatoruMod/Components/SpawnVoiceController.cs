using GojoSatoruMod.Content;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Plays the character's spawn line when the body spawns.
    internal sealed class SpawnVoiceController : MonoBehaviour
    {
        [SerializeField] private string key;

        // The character is looked up at spawn: it registers only after its body is built.
        internal void UseVoice(string characterKey) => key = characterKey;

        private void Start()
        {
            GojoAssets.DecodedAttackSound line = JujutsuCharacters.ForKey(key)?.SpawnLine?.Invoke();
            GojoAssets.PlayAttackSound(line, transform.position, 1f, 0f, key, spatial: true);
            Plugin.Log.LogInfo($"voice: spawn line key={key} played={line != null}");
        }
    }
}
