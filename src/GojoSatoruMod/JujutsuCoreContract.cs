using System;
using BepInEx.Logging;

namespace GojoSatoruMod
{
    // Whether an add-on may run on this core: same contract, built against this core's version or an older one.
    internal static class JujutsuCoreContract
    {
        internal static bool Accepts(int contract, string coreVersion, string addonName, string addonVersion, ManualLogSource log)
        {
            if (contract != Plugin.Contract)
            {
                log.LogError($"core: refused addon={addonName} contract={contract} speaks={Plugin.Contract}");
                return false;
            }
            if (!Version.TryParse(coreVersion, out Version wanted) || wanted > Version.Parse(Plugin.PluginVersion))
            {
                log.LogError($"core: refused addon={addonName} builtAgainst={coreVersion} core={Plugin.PluginVersion}");
                return false;
            }
            log.LogInfo($"core: accepted addon={addonName} version={addonVersion} contract={contract}");
            return true;
        }
    }
}
