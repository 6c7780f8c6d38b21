using System.Globalization;

namespace GojoSatoruMod.Content
{
    // Numbers for skill text and logs: invariant culture, no trailing zeros.
    internal static class StatText
    {
        // A damage coefficient: 13 -> "1300%".
        internal static string Percent(float coefficient) => Number(coefficient * 100f) + "%";

        // A share: 0.12 -> "12%".
        internal static string Fraction(float share) => Number(share * 100f) + "%";

        internal static string Damage(string text) => "<style=cIsDamage>" + text + "</style>";

        internal static string Metres(float metres) => Number(metres) + "m";

        // Callers add the "s".
        internal static string Seconds(float seconds) => Number(seconds);

        internal static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        internal static string EnergyRule() => "Techniques spend cursed energy, and only landing blows earns it back.";
    }
}
