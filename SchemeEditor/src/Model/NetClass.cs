/*
 * NetClass holds a default wire width, clearance and colour for nets whose names match any of its
 * wildcard patterns. Wildcard does the case-insensitive matching behind it, which
 * SchematicDocument.ClassOf relies on to pick a class.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace SchemeEditor.Model
{
    /// <summary>Класс цепей — ширина провода, зазор и цвет по умолчанию для списка имён с подстановкой.</summary>
    public sealed class NetClass
    {
        public string Name = "По умолчанию";
        public double Width = 0.25;
        public double Clearance = 0.2;
        public string Color = "";
        public readonly List<string> Patterns = new List<string>();

        public NetClass Clone()
        {
            // The pattern list is copied, so editing the clone's patterns leaves the original's
            // untouched.
            var c = new NetClass { Name = Name, Width = Width, Clearance = Clearance, Color = Color };
            c.Patterns.AddRange(Patterns);
            return c;
        }

        public bool Matches(string netName)
        {
            // An empty name never matches; a single matching pattern is enough.
            if (string.IsNullOrEmpty(netName)) return false;
            foreach (var p in Patterns)
                if (Wildcard.IsMatch(netName, p)) return true;
            return false;
        }
    }

    /// <summary>Подстановка * и ? без учёта регистра.</summary>
    public static class Wildcard
    {
        public static bool IsMatch(string text, string pattern)
        {
            // An empty pattern matches nothing, not even empty text.
            if (string.IsNullOrEmpty(pattern)) return false;
            return Match(text, 0, pattern, 0);
        }

        /// <summary>
        /// '?' consumes one character, other characters compare upper-invariant, and '*' tries
        /// every remaining split recursively; e.g. "VCC*" matches "vcc_3v3".
        /// </summary>
        private static bool Match(string s, int si, string p, int pi)
        {
            while (pi < p.Length)
            {
                char c = p[pi];
                if (c == '*')
                {
                    while (pi + 1 < p.Length && p[pi + 1] == '*') pi++;
                    // After consecutive stars are collapsed, a trailing star accepts the rest of
                    // the text at once.
                    if (pi == p.Length - 1) return true;
                    for (int i = si; i <= s.Length; i++)
                        if (Match(s, i, p, pi + 1)) return true;
                    return false;
                }
                if (si >= s.Length) return false;
                if (c != '?' && char.ToUpperInvariant(c) != char.ToUpperInvariant(s[si])) return false;
                si++;
                pi++;
            }
            // A match requires the whole text to be consumed.
            return si == s.Length;
        }
    }
}
