using System.Collections.Generic;
using System.IO;

namespace GojoSatoruMod
{
    // Plugin folders searched for asset files, in the order they were added.
    internal static class JujutsuAssetPaths
    {
        private static readonly List<string> folders = new List<string>();

        internal static void AddPlugin(string directory)
        {
            if (!string.IsNullOrEmpty(directory) && !folders.Contains(directory))
            {
                folders.Add(directory);
            }
        }

        // The path under the first folder that has it, else under the last folder added, so a caller can log it.
        internal static string Find(params string[] parts)
        {
            string relative = Path.Combine(parts);
            foreach (string folder in folders)
            {
                string path = Path.Combine(folder, relative);
                if (File.Exists(path))
                {
                    return path;
                }
            }
            // Before any add-on registers, the core's own folder (the same assembly).
            string last = folders.Count > 0
                ? folders[folders.Count - 1] : Path.GetDirectoryName(typeof(JujutsuAssetPaths).Assembly.Location);
            return Path.Combine(last, relative);
        }
    }
}
