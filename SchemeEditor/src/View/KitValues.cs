/*
 * Reads kit value lists from semicolon-separated "Набор*.csv" files in the parts catalog folder.
 * Loading is lazy, happening once on the first For. The result is cached in a map keyed by
 * canonical symbol ID until Reset clears it and the next For reads again. Alias maps several
 * symbol names to one ID, both when looking up and when reading rows, so their items merge into
 * one list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SchemeEditor.View
{
    /// <summary>
    /// ToString returns Value, so a list of items displays as their values.
    /// </summary>
    public sealed class KitItem
    {
        public string Value = "";
        public string Description = "";
        public string Stock = "";
        public override string ToString() { return Value; }
    }

    /// <summary>
    /// Номиналы из наборов: файлы «Набор*.csv» в папке каталога деталей,
    /// сгруппированные по символу (с учётом синонимов имён символов).
    /// </summary>
    public static class KitValues
    {
        /// <summary>
        /// Guards _bySymbol. Load runs inside the lock, so simultaneous first calls load only once.
        /// </summary>
        static readonly object Gate = new object();
        static Dictionary<string, List<KitItem>> _bySymbol;
        static readonly Dictionary<string, string> Alias =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"resistor","res-fixed"}, {"capacitor","cap-fixed"}, {"capacitor-pol","cap-polar"},
            {"potentiometer","res-trimmer"}, {"res-pot","res-trimmer"}, {"resistor-var","res-trimmer"},
            {"opamp","ic-lm358"}, {"d-led-ir","d-led"},
            {"diode-led","d-led"}, {"diode","d-rect"}, {"transistor-npn","t-npn"}, {"transistor-pnp","t-pnp"},
            {"cap-np","cap-fixed"}, {"sw-button-no","button"}
        };

        public static void Reset()
        {
            lock (Gate) _bySymbol = null;
        }

        public static List<KitItem> For(string symbolId)
        {
            if (string.IsNullOrEmpty(symbolId)) return new List<KitItem>();
            string canonical;
            // "resistor" and "res-fixed" both end up looking up the same "res-fixed" list.
            if (!Alias.TryGetValue(symbolId, out canonical)) canonical = symbolId;
            lock (Gate)
            {
                if (_bySymbol == null) _bySymbol = Load();
                List<KitItem> list;
                // Returns the cached list itself, so changes made to it persist until Reset. An
                // unknown symbol gets a new empty list each time.
                return _bySymbol.TryGetValue(canonical, out list) ? list : new List<KitItem>();
            }
        }

        static Dictionary<string, List<KitItem>> Load()
        {
            var map = new Dictionary<string, List<KitItem>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var folder = Model.PartsCatalog.DefaultFolder;
                // A missing folder yields an empty map, which is still cached until Reset.
                if (!Directory.Exists(folder)) return map;
                foreach (var file in Directory.GetFiles(folder, "Набор*.csv"))
                {
                    string[] lines;
                    // A file that cannot be read is skipped; the remaining files still load.
                    try { lines = File.ReadAllLines(file, Encoding.UTF8); }
                    catch (IOException) { continue; }
                    catch (UnauthorizedAccessException) { continue; }
                    // Files with no rows after the header are skipped.
                    if (lines.Length < 2) continue;
                    var head = lines[0].TrimStart('\uFEFF').Split(';');
                    // Header names are compared trimmed and ignoring case. "символ" and
                    // "наименование" are required; description and stock are optional.
                    int cSymbol = Col(head, "символ"), cName = Col(head, "наименование"),
                        cDesc = Col(head, "описание"), cStock = Col(head, "остаток");
                    if (cSymbol < 0 || cName < 0) continue;
                    for (int i = 1; i < lines.Length; i++)
                    {
                        var f = lines[i].Split(';');
                        // A row must reach both required columns and have non-empty symbol and
                        // name fields.
                        if (f.Length <= Math.Max(cSymbol, cName) || f[cSymbol].Length == 0 || f[cName].Length == 0) continue;
                        string canonical;
                        // For example, a row whose symbol is "resistor" is filed under
                        // "res-fixed".
                        if (!Alias.TryGetValue(f[cSymbol], out canonical)) canonical = f[cSymbol];
                        List<KitItem> list;
                        if (!map.TryGetValue(canonical, out list)) map[canonical] = list = new List<KitItem>();
                        list.Add(new KitItem
                        {
                            Value = f[cName],
                            Description = cDesc >= 0 && cDesc < f.Length ? f[cDesc] : "",
                            Stock = cStock >= 0 && cStock < f.Length ? f[cStock] : ""
                        });
                    }
                }
            }
            catch { }
            // Any other exception ends loading early; rows read up to that point stay in the map, and
            // the map is cached as usual.
            return map;
        }

        static int Col(string[] head, string name)
        {
            // Returns the first matching column, or −1 if no header cell matches.
            for (int i = 0; i < head.Length; i++)
                if (string.Equals(head[i].Trim(), name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
    }
}
