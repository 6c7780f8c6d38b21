// Stand-in for Risk of Rain 2 (RoR2): the language table, fed by R2API's LanguageAPI; written for this project, not the game's code.
using System.Collections.Generic;
using System.Globalization;

namespace RoR2
{
    public static class Language
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token) =>
            token != null && strings.TryGetValue(token, out string value) ? value : token;

        public static void SetString(string token, string value) => strings[token] = value;
    }
}
