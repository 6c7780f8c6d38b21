/*
 * Keeps totals of texture lookups, found and missing, for the rest of the process. Missing counts
 * every miss, while the set limits warnings to one per folder and file pair.
 */
using System.Collections.Generic;

namespace GojoSatoruMod
{
    // Counts the texture files looked for; a missing one is logged once.
    internal static class TextureAudit
    {
        private static readonly HashSet<string> reported = new HashSet<string>();

        internal static int Found { get; private set; }
        internal static int Missing { get; private set; }

        internal static void Record(string folder, string file, bool found)
        {
            if (found)
            {
                Found++;
                return;
            }
            Missing++;
            // The key joins folder and file with a slash, so the same file name missing in two
            // folders warns twice.
            if (reported.Add(folder + "/" + file))
            {
                Plugin.Log.LogWarning($"textures: missing folder={folder} file={file}");
            }
        }
    }
}
