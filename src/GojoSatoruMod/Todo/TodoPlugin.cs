/*
 * Entry point that registers this character's content once the shared core contract accepts this
 * plugin. Each piece goes through a named startup step in a fixed order: text, assets, sounds,
 * networking, HUD, rhythm, then the survivor itself.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Todo
{
    /// <summary>
    /// R2API must be present; the second dependency names another plugin with a version requirement
    /// that BepInEx checks before loading.
    /// </summary>
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("dev.draralix.satorugojo", "1.4.3")]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,
        VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class TodoPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "dev.draralix.aoitodo";
        public const string PluginVersion = GeneratedVersion.Value;
        public const string PluginName = "Aoi Todo";

        private void Awake()
        {
            // A rejected contract returns before any step runs, so nothing from this plugin is
            // registered.
            if (!JujutsuCoreContract.Accepts(1, PluginVersion, PluginName, PluginVersion, Logger))
            {
                return;
            }
            // The mark is taken before any step runs and passed to Loaded at the end.
            int failures = JujutsuStartup.FailureMark();
            JujutsuStartup.UseHost(this);
            // The plugin's own folder is added to the asset search before the asset and sound
            // steps, which look files up through it.
            JujutsuAssetPaths.AddPlugin(Path.GetDirectoryName(Info.Location));
            JujutsuStartup.Step("Todo's text", TodoLanguage.Register);
            JujutsuStartup.Step("Todo's assets", TodoAssets.Initialize);
            JujutsuStartup.Step("Todo's sounds", TodoAssets.LoadSounds);
            JujutsuStartup.Step("Todo's clap networking", TodoStoneSync.Initialize);
            JujutsuStartup.Step("Todo's target HUD", TodoTargetHud.Initialize);
            JujutsuStartup.Step("Todo's rhythm", TodoRhythm.Initialize);
            // The survivor is registered after all the content steps above.
            JujutsuStartup.Survivor("Todo", TodoSurvivor.Initialize);
            JujutsuStartup.Loaded(PluginName, PluginVersion, failures, Logger);
        }
    }
}
