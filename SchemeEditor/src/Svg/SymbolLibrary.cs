/*
 * Builds a symbol catalogue keyed by id, ignoring case. Load first parses every embedded .svg
 * resource, then every .svg under the folder tree, keeping the first symbol seen for each id.
 * Built-ins therefore win over files, and among files the one whose path sorts first wins. Parse
 * failures are collected in Errors instead of being thrown. Get, Categories and Search then read
 * from the dictionary and from All, which keeps load order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SchemeEditor.Model;

namespace SchemeEditor.Svg
{
    /// <summary>Библиотека элементов: embedded-ресурсы + папка Library рядом с exe.</summary>
    public sealed class SymbolLibrary : ISymbolSource
    {
        private readonly Dictionary<string, SvgSymbol> _byId = new Dictionary<string, SvgSymbol>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the same symbols as _byId, in load order.
        /// </summary>
        public readonly List<SvgSymbol> All = new List<SvgSymbol>();
        public readonly List<string> Errors = new List<string>();
        public string Folder { get; private set; }

        public static string DefaultFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Library"); }
        }

        public void Load(string folder)
        {
            // All state is cleared first, so calling Load again fully reloads.
            Folder = folder;
            _byId.Clear();
            All.Clear();
            Errors.Clear();

            var asm = typeof(SymbolLibrary).Assembly;
            foreach (var res in asm.GetManifestResourceNames())
            {
                if (!res.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    using (var stream = asm.GetManifestResourceStream(res))
                    using (var reader = new StreamReader(stream))
                    {
                        var s = SvgParser.Parse(reader.ReadToEnd());
                        // Embedded symbols have no file name to fall back on, so they need an id
                        // on the svg root; without one, or on a duplicate, they are skipped.
                        if (string.IsNullOrEmpty(s.Id) || _byId.ContainsKey(s.Id)) continue;
                        _byId[s.Id] = s;
                        All.Add(s);
                    }
                }
                catch (Exception ex)
                {
                    Errors.Add(res + ": " + ex.Message);
                }
            }

            // A missing folder is not an error; only the embedded symbols are loaded.
            if (!Directory.Exists(folder)) return;

            var files = Directory.GetFiles(folder, "*.svg", SearchOption.AllDirectories);
            // Sorting makes the winner among duplicate ids the same on every run.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                try
                {
                    var s = SvgParser.LoadFile(f);
                    if (string.IsNullOrEmpty(s.Id)) continue;
                    if (_byId.ContainsKey(s.Id)) continue; // встроенные имеют приоритет
                    _byId[s.Id] = s;
                    All.Add(s);
                }
                catch (Exception ex)
                {
                    Errors.Add(Path.GetFileName(f) + ": " + ex.Message);
                }
            }
        }

        public SvgSymbol Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            SvgSymbol s;
            return _byId.TryGetValue(id, out s) ? s : null;
        }

        public List<string> Categories()
        {
            var res = new List<string>();
            foreach (var s in All)
                if (!res.Contains(s.Category)) res.Add(s.Category);
            res.Sort(StringComparer.CurrentCulture);
            return res;
        }

        public List<SvgSymbol> Search(string text)
        {
            var res = new List<SvgSymbol>();
            // A blank query returns every symbol in a new list.
            if (string.IsNullOrWhiteSpace(text)) { res.AddRange(All); return res; }
            text = text.Trim();
            foreach (var s in All)
            {
                if (Has(s.Name, text) || Has(s.Id, text) || Has(s.Keywords, text) || Has(s.Category, text))
                    res.Add(s);
            }
            return res;
        }

        private static bool Has(string haystack, string needle)
        {
            // Culture-aware, case-insensitive substring match. Empty fields never match.
            return !string.IsNullOrEmpty(haystack) && haystack.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }
}
