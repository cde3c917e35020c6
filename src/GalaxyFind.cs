using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static KeelToOrbit.GalaxyScene;

namespace KeelToOrbit
{
    /// <summary>
    /// Room lookup for the galaxy's own box, done client-side over the rooms it is given.
    ///
    /// A query that is a pair of numbers ("5000, -3200" with a comma, colon, semicolon,
    /// slash, an x or spaces between them) goes to the nearest room by squared distance.
    /// Every other query is matched against the folded room name.
    /// </summary>
    public static class GalaxyFind
    {
        // A list past this is noise to page through; narrowing is the point.
        const int Limit = 10;

        // Latin letters that canonical decomposition leaves whole, so without this
        // table "Łódź" and "Lodz" would be two different keys.
        static readonly Dictionary<char, string> Letters = new()
        {
            ['ł'] = "l", ['đ'] = "d", ['ø'] = "o", ['ð'] = "d", ['þ'] = "th", ['ı'] = "i",
            ['ß'] = "ss", ['æ'] = "ae", ['œ'] = "oe",
        };

        /// <summary>Decomposes the text, lowercases it, drops the combining marks and
        /// maps the letters of <see cref="Letters"/>, so accents do not matter.</summary>
        public static string Fold(string text)
        {
            var sb = new StringBuilder();
            // Lowercasing after decomposition keeps base letters separate from their marks, so "É"
            // becomes "e" once the mark is dropped.
            foreach (var c in (text ?? "").Normalize(NormalizationForm.FormD).ToLowerInvariant())
            {
                // Only non-spacing marks are dropped; letters the decomposition leaves whole are
                // handled by the table below.
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(Letters.TryGetValue(c, out var l) ? l : c);
            }
            return sb.ToString();
        }

        /// <summary>The numeric query, or null when it is not two numbers and should
        /// go through the name search. Both numbers may be negative.</summary>
        public static (float X, float Y)? Coords(string query)
        {
            // Up to seven digits per side and no decimals, so a name like "Sector 12" with a word
            // in it still falls to the name search.
            var m = Regex.Match(query ?? "",
                @"^\s*(-?[0-9]{1,7})\s*(?:[:;,x/]| +)\s*(-?[0-9]{1,7})\s*$",
                RegexOptions.IgnoreCase);
            return m.Success
                ? (float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value))
                : null;
        }

        /// <summary>At most <see cref="Limit"/> rooms and the total before they were cut,
        /// so the caller can say ten when there are more.
        ///
        /// Names are ordered by where the match begins, then by length, then by the name
        /// with its numbers zero-padded so that "(9)" sorts before "(10)". A coordinate
        /// query returns only the nearest room, flagged as such.</summary>
        public static (List<Room> Found, int Total, bool Nearest) Search(
            IEnumerable<Room> all, string query)
        {
            var rooms = all.ToList();
            var q = Fold(query).Trim();
            // An empty or whitespace-only query returns nothing rather than every room.
            if (q.Length == 0 || rooms.Count == 0) return (new List<Room>(), 0, false);

            // The raw query is tested, not the folded one, so a capital X between the numbers
            // still counts through the ignore-case option.
            if (Coords(query) is var c && c != null)
            {
                // Squared distance keeps the same order as true distance without a square root;
                // with rooms at (0,0) and (3,4), a query "1 1" scores 2 against 18.
                var hit = rooms.OrderBy(r =>
                    new UnityEngine.Vector2((float)r.Data["x"] - c.Value.X,
                                            (float)r.Data["y"] - c.Value.Y).sqrMagnitude).First();
                return (new List<Room> { hit }, 1, true);
            }

            // Rooms without a name match only an empty query, which was already turned away, so
            // they never show up.
            var hits = rooms.Select(r => (
                    r,
                    name: (string)r.Data["name"] ?? "",
                    at: Fold((string)r.Data["name"]).IndexOf(q, System.StringComparison.Ordinal)))
                .Where(h => h.at >= 0)
                .OrderBy(h => h.at)
                .ThenBy(h => h.name.Length)
                .ThenBy(h => Regex.Replace(h.name, @"\d+", d => d.Value.PadLeft(8, '0')), System.StringComparer.CurrentCulture)
                .ToList();

            // The total is counted before the cut so the caller can tell more rooms exist than are
            // shown.
            return (hits.Take(Limit).Select(h => h.r).ToList(), hits.Count, false);
        }
    }
}
