/*
 * Loads and plays files from the plugin's assets folder. LoadSound decodes an MPEG audio file with
 * NLayer into an AudioClip that unused-asset unloading leaves alone, PickVoice picks one non-null
 * line at random, and PlayAttackSound plays a decoded sound on a throwaway AudioSource. The icon
 * and texture loaders go through JujutsuTextures when the file exists. Otherwise the icon loader
 * calls the fallback and the texture loader returns null, and results are flagged to survive
 * unused-asset unloading. CreateSkinIcon draws a two-colour icon with no file at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLayer;
using UnityEngine;

namespace GojoSatoruMod
{
    // Files on disk under the plugin folders' assets/: sounds, icon overrides and textures.
    internal static class GojoAssets
    {
        // A decoded sound and the volume it was loaded at.
        internal sealed class DecodedAttackSound
        {
            internal AudioClip Clip;
            internal float Volume;
        }

        /// <summary>
        /// Paths that have failed before; a later failure on the same path returns null without a
        /// second warning. Successes are not cached, so each call decodes again.
        /// </summary>
        private static readonly HashSet<string> failedSounds = new HashSet<string>();

        // Decodes assets/sounds/<file> at once (one file per call); null, logged once, when missing or undecodable.
        internal static DecodedAttackSound LoadSound(string file, float volume, string owner)
        {
            string path = JujutsuAssetPaths.Find("assets", "sounds", file);
            try
            {
                if (!File.Exists(path))
                {
                    // Sends a missing file through the same catch, so it is logged and remembered
                    // like a decode error.
                    throw new FileNotFoundException("missing");
                }
                var samples = new List<float>();
                int channels, rate;
                using (var mpeg = new MpegFile(path))
                {
                    channels = mpeg.Channels;
                    rate = mpeg.SampleRate;
                    var buffer = new float[8192];
                    int read;
                    while ((read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    {
                        // The buffer is reused, so each pass copies only the first `read` values
                        // it holds.
                        samples.AddRange(new ArraySegment<float>(buffer, 0, read));
                    }
                }
                // Fewer samples than channels would leave a clip with zero frames, and a zero
                // channel count or rate cannot make a clip.
                if (samples.Count < channels || channels < 1 || rate < 1)
                {
                    throw new InvalidDataException("no audio frames");
                }
                // Length counts frames per channel: 88,200 stereo samples make 44,100 frames, one
                // second at 44.1 kHz.
                var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(file), samples.Count / channels, channels, rate, false);
                clip.SetData(samples.ToArray(), 0);
                // Keeps the clip loaded between plays, when no scene object refers to it.
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Plugin.Log.LogInfo($"assets: sound loaded owner={owner} file={file} seconds={clip.length:F2}");
                return new DecodedAttackSound { Clip = clip, Volume = volume };
            }
            catch (Exception ex)
            {
                // Add returns false for a path already in the set, which keeps repeats out of the
                // log.
                if (failedSounds.Add(path))
                {
                    Plugin.Log.LogWarning($"assets: sound unavailable owner={owner} file={file} path={path} reason={ex.Message}");
                }
                return null;
            }
        }

        internal static DecodedAttackSound PickVoice(DecodedAttackSound[] lines)
        {
            int usable = 0;
            // The first pass counts non-null lines so the pick lands only on usable ones; a null
            // array counts as empty.
            foreach (DecodedAttackSound line in lines ?? Array.Empty<DecodedAttackSound>())
            {
                if (line != null) usable++;
            }
            if (usable == 0) return null;
            // The integer overload excludes the upper bound, so pick is from 0 to usable - 1.
            int pick = UnityEngine.Random.Range(0, usable);
            foreach (DecodedAttackSound line in lines)
            {
                // Counts down over non-null entries: with [a, null, b] and pick 1, a moves pick to
                // 0, null is skipped without a decrement, and b is returned.
                if (line != null && pick-- == 0) return line;
            }
            return null;
        }

        // Plays locally: a one-off source at the position, gone once the clip has played through.
        internal static void PlayAttackSound(DecodedAttackSound sound, Vector3 position, float volume, float pitchSpread,
            string owner, bool spatial = false)
        {
            if (sound == null || !sound.Clip) return;
            var go = new GameObject("Sound " + sound.Clip.name);
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = sound.Clip;
            // The call's volume multiplies the loaded volume and is clamped to 0–1: 1.5 times 0.8
            // plays at 1.
            source.volume = Mathf.Clamp01(volume * sound.Volume);
            // A pitchSpread of zero keeps pitch at exactly 1.
            source.pitch = 1f + UnityEngine.Random.Range(-pitchSpread, pitchSpread);
            source.spatialBlend = spatial ? 1f : 0f;
            source.Play();
            // A higher pitch plays faster, so lifetime is length over pitch: a 2 s clip at 1.25
            // goes after 1.6 s. The 0.05 floor stops a zero or negative pitch from giving an
            // endless or negative delay.
            UnityEngine.Object.Destroy(go, sound.Clip.length / Mathf.Max(0.05f, source.pitch));
        }

        // assets/icons/<name>.png overrides the drawn icon.
        internal static Sprite LoadIcon(string name, Func<Sprite> fallback)
        {
            string path = JujutsuAssetPaths.Find("assets", "icons", name + ".png");
            Texture2D texture = File.Exists(path)
                ? JujutsuTextures.Load(path, "tex" + name, TextureWrapMode.Clamp, false, null) : null;
            Sprite sprite;
            if (texture)
            {
                // Pivot at the centre, 100 pixels per unit.
                sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = name;
                Plugin.Log.LogInfo($"assets: icon override name={name} path={path}");
            }
            else
            {
                sprite = fallback?.Invoke();
            }
            // Also applied to the fallback sprite; a null sprite passes through untouched and is
            // returned as null.
            PreparePersistentSprite(sprite);
            return sprite;
        }

        internal static void PreparePersistentSprite(Sprite sprite)
        {
            if (!sprite) return;
            sprite.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            if (sprite.texture) sprite.texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        }

        // assets/<relativePath>; null when absent or undecodable.
        internal static Texture2D LoadPersistentTexture(string relativePath, string name)
        {
            string path = JujutsuAssetPaths.Find("assets", relativePath);
            bool found = File.Exists(path);
            // Recorded whether or not the file exists, before any load is tried.
            TextureAudit.Record(Path.GetDirectoryName(relativePath), Path.GetFileName(relativePath), found);
            Texture2D texture = found ? JujutsuTextures.Load(path, name, TextureWrapMode.Clamp, false, null) : null;
            if (texture) texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return texture;
        }

        // A 64x64 icon split along its diagonal: primary above, secondary below.
        internal static Sprite CreateSkinIcon(string textureName, Color primary, Color secondary)
        {
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = textureName };
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Row 0 is the bottom of the texture, so x < y fills the upper-left triangle with
                // primary; the diagonal itself gets secondary.
                pixels[y * size + x] = x < y ? primary : secondary;
            }
            texture.SetPixels(pixels);
            texture.Apply();
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "sprite" + textureName;
            PreparePersistentSprite(sprite);
            return sprite;
        }
    }
}
