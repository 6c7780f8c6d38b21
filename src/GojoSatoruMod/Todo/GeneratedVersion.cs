/*
 * Holds the mod's version number as a compile-time string constant.
 */
namespace GojoSatoruMod.Todo
{
    internal static class GeneratedVersion
    {
        internal const string Value = "1.4.4";
    }
}
