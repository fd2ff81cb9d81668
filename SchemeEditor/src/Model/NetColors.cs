/*
 * Gives each net the colour string the canvas paints it with, computed on each call from the
 * document's net classes, its automatic-colour switch and the net's own name and wires. Of is the
 * single entry point and tries its sources in turn. IsColor screens class colours so that unusable
 * strings fall through to the next source, and Hash over a name or a wire-id key picks the palette
 * slot.
 */
using System;
using System.Windows.Media;
using SchemeEditor.Model;

namespace SchemeEditor.Model
{
    /// <summary>
    /// What colour a net gets, and so what the canvas draws for it. Like the line, it is derived
    /// and not stored, so it cannot go stale.
    /// </summary>
    /// <remarks>
    /// An explicit net class colour comes first. Next comes a class whose pattern matches the net's
    /// name. When automatic colours are on, ground and power names get their fixed colours. Every
    /// other net gets a palette colour chosen from its name, or from its lowest wire id when it has
    /// no name. The choice never depends on a position in a list, so adding nets does not recolour
    /// the ones that were already there.
    /// </remarks>
    public static class NetColors
    {
        public const string Power = "#d01010";
        public const string Ground = "#1040c0";

        /// <summary>
        /// The slot is the hash modulo this length, so adding, removing or reordering entries moves
        /// every automatically coloured net to a different colour.
        /// </summary>
        static readonly string[] Palette = {
            "#e07000", // orange
            "#8a2be2", // purple
            "#00897b", // teal
            "#c2185b", // crimson
            "#2e7d32", // forest
            "#b8860b", // goldenrod
            "#0097a7", // cyan
            "#795548", // brown
            "#7b1fa2", // violet
            "#689f38", // lime
            "#ef6c00", // dark orange
            "#5d4037", // dark brown
        };

        /// <summary>The colour for a net, or <c>null</c> when it has none (a bus never has one).</summary>
        public static string Of(SchematicDocument doc, LocalNet net)
        {
            if (doc == null || net == null || net.IsBus)
                return null;

            // An explicit class colour wins; matching then never looks at the colours at all.
            if (!string.IsNullOrEmpty(net.NetClass))
                foreach (NetClass c in doc.NetClasses)
                    if (c.Name == net.NetClass && IsColor(c.Color))
                        return c.Color;

            // Then a class whose pattern matches the name the net goes by.
            string name = net.BestName;
            // A null or empty name skips pattern matching and the supply-name tests, and later
            // makes the palette key come from the wire id.
            if (!string.IsNullOrEmpty(name))
                foreach (NetClass c in doc.NetClasses)
                    if (IsColor(c.Color) && c.Matches(name))
                        return c.Color;

            if (!doc.AutoNetColors)
                return null;

            // Ground is tested first, so a name such as "+GND" is ground even though it starts
            // with a plus.
            if (IsGroundName(name))
                return Ground;
            if (IsPowerName(name))
                return Power;

            // Otherwise a palette colour from the name, or from the lowest wire id of a net without one.
            string key = !string.IsNullOrEmpty(name)
                ? name
                : "#" + MinWireId(net).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The "#" prefix keeps an unnamed net's key, for example "#12", apart from the key of
            // a net actually named "12". The unsigned modulo always lands in 0..11.
            return Palette[(int)(Hash(key) % (uint)Palette.Length)];
        }

        /// <summary>
        /// A colour string SchemeEditor knows how to draw: #rgb / #rrggbb / #aarrggbb. Anything else
        /// — the imported C000000, a name like "Red" — is treated as having no colour of its own.
        /// </summary>
        public static bool IsColor(string s)
        {
            if (string.IsNullOrEmpty(s) || s[0] != '#')
                return false;
            // Only the three lengths listed pass, so "#ffff" or "#fffff" is rejected; hex digits
            // may be either case.
            if (s.Length != 4 && s.Length != 7 && s.Length != 9)
                return false;
            for (int i = 1; i < s.Length; i++)
                if (!Uri.IsHexDigit(s[i]))
                    return false;
            return true;
        }

        static bool IsGroundName(string n)
        {
            if (string.IsNullOrEmpty(n))
                return false;
            string u = n.ToUpperInvariant();
            // Matches "0", "VSS" and "VEE" exactly, "GND" anywhere (so "AGND" and "GND_D"), and
            // any name starting with a minus, such as "-12V".
            return u == "0" || u.Contains("GND") || u == "VSS" || u == "VEE" || u.StartsWith("-");
        }

        static bool IsPowerName(string n)
        {
            if (string.IsNullOrEmpty(n))
                return false;
            string u = n.ToUpperInvariant();
            return u.StartsWith("+") || u.StartsWith("VCC") || u.StartsWith("VDD") || u == "VBAT";
        }

        static int MinWireId(LocalNet net)
        {
            int m = int.MaxValue;
            foreach (WireItem w in net.Wires)
                if (w.Id < m)
                    m = w.Id;
            // A net with no wires falls back to its own Index.
            return m == int.MaxValue ? net.Index : m;
        }

        static uint Hash(string s)
        {
            uint h = 2166136261u;
            // Each character is XORed in and the value multiplied; unchecked lets the product wrap
            // modulo 2^32, so the same text always gives the same number.
            foreach (char c in s) { unchecked { h ^= c; h *= 16777619; } }
            return h;
        }
    }
}
