/*
 * Tallies sends in a static dictionary that lives for the whole process; Sent adds one and Count
 * reads the total.
 */
using System.Collections.Generic;

namespace GojoSatoruMod
{
    // Counts network messages per tag.
    internal static class JujutsuDiagnostics
    {
        private static readonly Dictionary<string, int> counts = new Dictionary<string, int>();

        internal static void Sent(string tag)
        {
            // Null tags are dropped because a Dictionary cannot hold a null key.
            if (tag == null)
            {
                return;
            }
            // An unseen tag leaves count at 0, so its first send stores 1.
            counts.TryGetValue(tag, out int count);
            counts[tag] = count + 1;
        }

        /// <summary>
        /// A null or unseen tag reads 0.
        /// </summary>
        internal static int Count(string tag) => tag != null && counts.TryGetValue(tag, out int count) ? count : 0;
    }
}
