/*
 * Parses chainage text such as "km 12 + 345" into 12 and 345, or "Km12" into 12 and 0.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace QLDAutoCADPlugin.Geometry
{
    public static class LyTrinhParser
    {
        // "Km12+345", "km 12 + 345", "12+345" or a bare "Km12".
        private static readonly Regex Pattern = new Regex(
            @"^\s*(?:km\s*(?<km>\d+)(?:\s*\+\s*(?<m>\d+))?|(?<km>\d+)\s*\+\s*(?<m>\d+))\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Reads a chainage into km and metres; anything else gives 0 and 0 and false.</summary>
        public static bool Parse(string text, out int km, out int m)
        {
            km = m = 0;
            var match = Pattern.Match(text ?? "");
            // The regex \d also accepts non-ASCII digits, which the invariant TryParse rejects,
            // and too many digits overflow int; both cases yield false with zeros.
            if (!match.Success ||
                !int.TryParse(match.Groups["km"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var k))
                return false;
            var metres = 0;
            // Metres are optional only after "km"; a bare number without "+" does not match.
            if (match.Groups["m"].Success &&
                !int.TryParse(match.Groups["m"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out metres))
                return false;
            km = k;
            m = metres;
            return true;
        }
    }
}
