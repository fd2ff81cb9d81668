/*
 * Finds parts in a folder of supplier spreadsheets and rewrites supplier tables into one fixed
 * layout. Load lists every CSV, TSV and TXT file beneath the folder and, through Describe, keeps
 * only each file's header, separator and line count. Search turns the query into words and column
 * filters and streams each file again through SearchFile, which builds Part objects from matching
 * rows via MakePart and the header alias table behind Role. TryEngineering supplies the numeric
 * comparisons, SplitLine and Quote the cell handling, and ImportTable writes the fixed layout that
 * Role maps straight back to fields. Errors collects per-file failures from both loading and
 * searching.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SchemeEditor.Model
{
    /// <summary>
    /// One sellable part, original or analogue.
    /// </summary>
    public sealed class Part
    {
        public string PartNumber = "";
        public string Symbol = "";
        public string Value = "";
        public string Description = "";
        public string Manufacturer = "";
        public string Package = "";
        public string Supplier = "";
        public string SupplierCode = "";
        public string Price = "";
        public string Stock = "";
        public string Datasheet = "";
        public string Source = "";        // file this row came from

        /// <summary>Every column of the original row, under its own name.</summary>
        public readonly Dictionary<string, string> Parameters = new Dictionary<string, string>();

        /// <summary>
        /// For PartNumber "BC547", Value "NPN" and Package "TO-92" this gives "BC547  NPN
        /// [TO-92]". Empty pieces are left out together with their separators.
        /// </summary>
        public string Display
        {
            get
            {
                StringBuilder sb = new StringBuilder(PartNumber);
                if (!string.IsNullOrEmpty(Value))
                    sb.Append("  ").Append(Value);
                if (!string.IsNullOrEmpty(Package))
                    sb.Append("  [").Append(Package).Append(']');
                return sb.ToString();
            }
        }

        /// <summary>
        /// The fixed info fields of a card, in the order a buyer reads them — article first, then
        /// who makes it, then who sells it. Only filled ones: a blank is not a value.
        /// </summary>
        public Dictionary<string, string> Fields()
        {
            Dictionary<string, string> f = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(PartNumber)) f["Артикул"] = PartNumber;
            if (!string.IsNullOrEmpty(Manufacturer)) f["Производитель"] = Manufacturer;
            if (!string.IsNullOrEmpty(Package)) f["Корпус"] = Package;
            if (!string.IsNullOrEmpty(Supplier)) f["Поставщик"] = Supplier;
            if (!string.IsNullOrEmpty(SupplierCode)) f["Код поставщика"] = SupplierCode;
            if (!string.IsNullOrEmpty(Price)) f["Цена"] = Price;
            if (!string.IsNullOrEmpty(Datasheet)) f["Документация"] = Datasheet;
            // As MakePart fills it, Parameters holds only columns without a role, so these keys
            // follow the fixed ones.
            foreach (KeyValuePair<string, string> p in Parameters)
                if (!string.IsNullOrEmpty(p.Value))
                    f[p.Key] = p.Value;     // whatever column the supplier called it
            return f;
        }
    }

    /// <summary>
    /// A catalogue file as it appears in the folder. The columns are whatever the supplier used;
    /// <see cref="PartsCatalog"/> maps them to the same fields, case-insensitively.
    /// </summary>
    public sealed class CatalogFile
    {
        public string Path = "";
        public string Name = "";
        public string[] Columns = new string[0];
        /// <summary>
        /// Physical lines after the header, blank ones included, counted when the folder was
        /// loaded.
        /// </summary>
        public long Rows;
        public long Bytes;
        /// <summary>
        /// Replaced by GuessSeparator's pick from the header line.
        /// </summary>
        public char Separator = ';';
    }

    /// <summary>
    /// Every component in the <c>Parts\</c> folder is placeable and exportable — nothing is discarded.
    /// The folder is the database: CSV files that anyone can open in Excel, press Save, and have the
    /// designs which use them follow — nothing compiles a catalogue into a binary, and nothing can
    /// get confused about which copy is the real one.
    /// </summary>
    /// <remarks>
    /// Files are described on load and scanned per query: a supplier file is tens of thousands of
    /// rows, and holding every cell of all of them in memory would be the wrong trade. A scan keeps
    /// the footprint flat and the answer honest about what is in the folder *now*.
    /// </remarks>
    public sealed class PartsCatalog
    {
        /// <summary>
        /// Sorted by path, case-insensitively, so searches visit files in a stable order and the
        /// earliest files fill the limit first.
        /// </summary>
        public readonly List<CatalogFile> Files = new List<CatalogFile>();
        /// <summary>
        /// Load clears this; Search only appends, so search failures pile up until the next Load.
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        public string Folder { get; private set; }

        /// <summary>Where a fresh install keeps the folder — next to the program, where it is wanted.</summary>
        public static string DefaultFolder
        {
            // Resolved against the application's base directory, not the current working
            // directory.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Parts"); }
        }

        public long TotalRows
        {
            // Sums the counts Describe took at load time; nothing is reread.
            get { long n = 0; foreach (CatalogFile f in Files) n += f.Rows; return n; }
        }

        // (header) -> the role it plays.
        static readonly Dictionary<string, string> Aliases = BuildAliases();

        static Dictionary<string, string> BuildAliases()
        {
            // Case-insensitive, so "MPN", "Mpn" and "mpn" all mean part. Spacing inside a header
            // must match an entry exactly, which is why both "partnumber" and "part number" are
            // listed.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[,] rows = {
                {"артикул","part"},{"partnumber","part"},{"part number","part"},{"mpn","part"},
                    {"код","part"},{"обозначение детали","part"},
                {"символ","symbol"},{"symbol","symbol"},{"уго","symbol"},
                {"наименование","value"},{"номинал","value"},{"value","value"},
                {"описание","description"},{"description","description"},
                {"производитель","manufacturer"},{"manufacturer","manufacturer"},{"изготовитель","manufacturer"},
                    {"brand","manufacturer"},
                {"корпус","package"},{"package","package"},{"footprint","package"},
                {"поставщик","supplier"},{"supplier","supplier"},
                {"код поставщика","suppliercode"},{"sku","suppliercode"},{"артикул поставщика","suppliercode"},
                {"цена","price"},{"price","price"},{"стоимость","price"},
                {"остаток","stock"},{"склад","stock"},{"stock","stock"},{"количество","stock"},{"qty","stock"},
                {"документация","datasheet"},{"datasheet","datasheet"},{"техдок","datasheet"},
            };
            // Indexer assignment, so a repeated header would keep its last role instead of
            // throwing.
            for (int i = 0; i < rows.GetLength(0); i++)
                d[rows[i, 0]] = rows[i, 1];
            return d;
        }

        /// <summary>Which role a column plays, or <c>null</c> for a column there is no name for —
        /// and that is not a problem, the column is kept under its own name.</summary>
        public static string Role(string column)
        {
            if (string.IsNullOrEmpty(column))
                return null;
            string role;
            // Only surrounding whitespace is trimmed before the lookup. "код" and "код поставщика"
            // are distinct whole keys, so neither can shadow the other.
            return Aliases.TryGetValue(column.Trim(), out role) ? role : null;
        }

        // ---- folder scan ---------------------------------------------------------------------

        public void Load(string folder)
        {
            // Folder is recorded even when the directory is missing, and a missing directory
            // leaves both lists empty with no error added.
            Folder = folder;
            Files.Clear();
            Errors.Clear();
            if (!Directory.Exists(folder))
                return;

            List<string> paths = new List<string>();
            paths.AddRange(Directory.GetFiles(folder, "*.csv", SearchOption.AllDirectories));
            paths.AddRange(Directory.GetFiles(folder, "*.tsv", SearchOption.AllDirectories));
            paths.AddRange(Directory.GetFiles(folder, "*.txt", SearchOption.AllDirectories));
            // Sorted because directory enumeration order is not something the file system
            // promises.
            paths.Sort(StringComparer.OrdinalIgnoreCase);

            foreach (string p in paths)
            {
                // A file that cannot be read or described is reported under its file name, and the
                // rest still load.
                try
                {
                    CatalogFile f = Describe(p);
                    if (f != null)
                        Files.Add(f);
                }
                catch (Exception ex)
                {
                    Errors.Add(Path.GetFileName(p) + ": " + ex.Message);
                }
            }
        }

        static CatalogFile Describe(string path)
        {
            CatalogFile f = new CatalogFile();
            f.Path = path;
            f.Name = Path.GetFileNameWithoutExtension(path);
            FileInfo fi = new FileInfo(path);
            f.Bytes = fi.Length;
            using (StreamReader r = Open(path))
            {
                string header = r.ReadLine();
                // An empty file has no header and is skipped without an error.
                if (header == null) return null;
                f.Separator = GuessSeparator(header);
                f.Columns = SplitLine(header, f.Separator);
                long n = 0;
                while (r.ReadLine() != null) n++;
                f.Rows = n;     // honest: what is in the file right now, not what someone once counted
            }
            return f;
        }

        internal static StreamReader Open(string path)
        {
            // FileShare.ReadWrite lets the file be opened while another program has it open for
            // writing. Both the stream and the reader use 64 KiB buffers, and a byte-order mark,
            // if present, overrides the UTF-8 default.
            return new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite, 1 << 16), Encoding.UTF8, true, 1 << 16);
        }

        public static char GuessSeparator(string header)
        {
            int tabs = Count(header, '\t');
            int semi = Count(header, ';');
            int comma = Count(header, ',');
            // Tabs win ties, and semicolons beat commas on a tie. A header with none of the three
            // gives ';' and so one column. For "Part;Value,Tol;Qty" there are 2 semicolons and 1
            // comma, so ';' is chosen.
            if (tabs >= semi && tabs >= comma && tabs > 0) return '\t';
            if (semi >= comma && semi > 0) return ';';
            return comma > 0 ? ',' : ';';
        }

        static int Count(string s, char c)
        {
            int n = 0;
            foreach (char x in s) if (x == c) n++;
            return n;
        }

        // ---- searching -----------------------------------------------------------------------

        public List<Part> Search(string query, int limit, CancellationToken cancel)
        {
            List<Part> found = new List<Part>();
            List<string> words = new List<string>();
            List<Filter> filters = new List<Filter>();
            // ParseQuery fills both lists; an empty query leaves both empty, and then every
            // non-blank line matches.
            ParseQuery(query, words, filters);

            foreach (CatalogFile f in Files)
            {
                // Checked before each file; a limit of zero or less returns an empty list.
                if (found.Count >= limit) break;
                if (cancel.IsCancellationRequested) break;
                try
                {
                    // SearchFile appends straight into found, so a cut by the limit or by
                    // cancellation leaves the parts gathered so far.
                    SearchFile(f, words, filters, limit, found, cancel);
                }
                catch (Exception ex)
                {
                    // A failure in one file is recorded, and the search moves on to the next file.
                    Errors.Add(f.Name + ": " + ex.Message);
                }
            }
            return found;
        }

        /// <summary>
        /// Query syntax: plain words AND together, and <c>Column&lt;100p</c> / <c>Column&gt;1k</c> /
        /// <c>Column:PLCC</c> / <c>Column=2</c> narrow by a column. Values compare as numbers when
        /// both sides are numbers, so <c>Емкость&lt;100p</c> matches <c>10p</c> and not <c>10k</c> —
        /// a string compare gets that wrong.
        /// </summary>
        static void ParseQuery(string query, List<string> words, List<Filter> filters)
        {
            if (string.IsNullOrWhiteSpace(query))
                return;
            // Split on spaces only, so a word or a filter value cannot itself contain a space.
            foreach (string raw in query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string w = raw.Trim();
                int at = -1;
                string op = null;
                // The earliest operator wins. At the same position the list order decides, since a
                // later operator must be strictly earlier to replace it, so ">=" in "Cap>=10n" is
                // taken whole instead of as ">" with value "=10n".
                foreach (string o in new[] { ">=", "<=", ":", ">", "<", "=" })
                {
                    int i = w.IndexOf(o, StringComparison.Ordinal);
                    // i > 0 demands a column name before the operator, so ">5" or ":x" stays a
                    // plain word.
                    if (i > 0 && (at < 0 || i < at)) { at = i; op = o; }
                }
                if (at > 0)
                {
                    Filter f = new Filter();
                    f.Column = w.Substring(0, at);
                    f.Op = op;
                    f.Value = w.Substring(at + op.Length);
                    double n;
                    // For "1k" the value parses to 1000 and IsNumber is set. For "PLCC" IsNumber
                    // stays false, which means ordering filters on it never match.
                    f.IsNumber = TryEngineering(f.Value, out n);
                    f.Number = n;
                    filters.Add(f);
                }
                else
                    words.Add(w);
            }
        }

        void SearchFile(CatalogFile f, List<string> words, List<Filter> filters,
            int limit, List<Part> found, CancellationToken cancel)
        {
            // Resolve each filter to a column index once, not once per row.
            int[] filterCol = new int[filters.Count];
            for (int i = 0; i < filters.Count; i++)
            {
                filterCol[i] = -1;
                // Column lookup is a case-insensitive substring test, and the first header that
                // contains the name wins, so "Емк" finds "Емкость, пФ".
                for (int c = 0; c < f.Columns.Length; c++)
                    if (f.Columns[c].IndexOf(filters[i].Column, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    { filterCol[i] = c; break; }
                if (filterCol[i] < 0)
                    return;     // this file has no such column, so nothing in it can match
            }

            using (StreamReader r = Open(f.Path))
            {
                r.ReadLine();   // header
                int n = 0;
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    // Cancellation is polled once every 1024 lines to keep the check off the hot
                    // path.
                    if ((++n & 1023) == 0 && cancel.IsCancellationRequested)
                        return;
                    if (line.Length == 0)
                        continue;

                    // Words are tested against the raw line before it is split, which skips
                    // splitting for most rows; a word may therefore match in any column.
                    bool ok = true;
                    for (int i = 0; i < words.Count; i++)
                        if (line.IndexOf(words[i], StringComparison.CurrentCultureIgnoreCase) < 0)
                        { ok = false; break; }
                    if (!ok)
                        continue;

                    string[] cells = SplitLine(line, f.Separator);
                    for (int i = 0; i < filters.Count && ok; i++)
                    {
                        int c = filterCol[i];
                        // A short row reads its missing cells as empty.
                        string cell = c < cells.Length ? cells[c] : "";
                        ok = MatchFilter(filters[i], cell);
                    }
                    if (!ok)
                        continue;

                    found.Add(MakePart(f, cells));
                    if (found.Count >= limit)
                        return;
                }
            }
        }

        static bool MatchFilter(Filter f, string cell)
        {
            // ":" and "=" are both case-insensitive substring tests, so "Корпус=SO" also matches
            // "SOT-23".
            if (f.Op == ":" || f.Op == "=")
                return cell.IndexOf(f.Value, StringComparison.CurrentCultureIgnoreCase) >= 0;
            double v;
            // Ordering operators need both sides to be numbers. "<100p" against the cell "10p"
            // compares 1e-11 < 1e-10 and matches, while the cell "10k" (1e4) does not.
            if (!f.IsNumber || !TryEngineering(cell, out v))
                return false;
            switch (f.Op)
            {
                case ">": return v > f.Number;
                case "<": return v < f.Number;
                case ">=": return v >= f.Number;
                case "<=": return v <= f.Number;
                default: return false;
            }
        }

        sealed class Filter
        {
            /// <summary>
            /// Value keeps the raw text for ':' and '='; Number is read only when IsNumber is set.
            /// </summary>
            public string Column, Op, Value;
            public double Number;
            public bool IsNumber;
        }

        Part MakePart(CatalogFile f, string[] cells)
        {
            Part p = new Part();
            p.Source = f.Name;
            // Header and row are walked together. Cells past the header are dropped, and columns
            // past the end of the row stay unset.
            for (int i = 0; i < f.Columns.Length && i < cells.Length; i++)
            {
                string col = f.Columns[i];
                string cell = cells[i];
                // Blank cells are skipped, so when two columns share a role the last non-empty one
                // wins.
                if (string.IsNullOrEmpty(cell))
                    continue;
                switch (Role(col))
                {
                    case "part": p.PartNumber = cell; break;
                    case "symbol": p.Symbol = cell; break;
                    case "value": p.Value = cell; break;
                    case "description": p.Description = cell; break;
                    case "manufacturer": p.Manufacturer = cell; break;
                    case "package": p.Package = cell; break;
                    case "supplier": p.Supplier = cell; break;
                    case "suppliercode": p.SupplierCode = cell; break;
                    case "price": p.Price = cell; break;
                    case "stock": p.Stock = cell; break;
                    case "datasheet": p.Datasheet = cell; break;
                    // Columns with no role land in Parameters, keyed by their header exactly as
                    // written.
                    default: p.Parameters[col] = cell; break;
                }
            }
            // Value falls back to the part number, so a row with a part number never shows an
            // empty value.
            if (string.IsNullOrEmpty(p.Value))
                p.Value = p.PartNumber;
            return p;
        }

        /// <summary>
        /// "100p", "4k7", "2M2", "0R1", plain digits — the numbers supplier files and designers write.
        /// The multiplier goes wherever the decimal point goes.
        /// </summary>
        public static bool TryEngineering(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            // A decimal comma is read as a point, so "1,5k" parses like "1.5k".
            s = s.Trim().Replace(',', '.');
            double mult = 1;
            StringBuilder sb = new StringBuilder();
            bool expMult = false;
            // Digits, points and a leading minus are copied. The first letter that Multiplier
            // knows becomes the decimal point and sets the scale ("мк" right after a number is
            // micro), and any other second letter or an unknown one ends the number. "4k7"
            // becomes "4.7" times 1e3 = 4700, and "10pF" stops
            // at F, giving 10e-12.
            foreach (char c in s)
            {
                if (char.IsDigit(c) || c == '.' || (c == '-' && sb.Length == 0))
                {
                    sb.Append(c);
                    continue;
                }
                if (expMult)
                {
                    if (c == 'к' && mult == 1e-3 && sb.Length > 0 && sb[sb.Length - 1] == '.')
                    { mult = 1e-6; continue; }
                    break;
                }
                double m = Multiplier(c);
                if (m <= 0)
                    break;
                mult = m;
                expMult = true;
                sb.Append('.');     // the multiplier takes the point's place
            }
            // A trailing multiplier leaves a bare point, as "100p" gives "100.", which is trimmed
            // before parsing; "abc" leaves nothing and fails.
            string num = sb.ToString().TrimEnd('.');
            if (num.Length == 0)
                return false;
            double v;
            // Invariant culture, so the point is the decimal mark whatever the machine's locale.
            if (!double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return false;
            value = v * mult;
            return true;
        }

        static double Multiplier(char c)
        {
            // Case matters: 'M' and Cyrillic 'М' are mega, while 'm' and 'м' are milli. R, Ω and
            // Cyrillic 'о' only mark the decimal point, as in "0R1" = 0.1, and 0 means the
            // character is not a multiplier.
            switch (c)
            {
                case 'p': case 'п': return 1e-12;
                case 'n': case 'н': return 1e-9;
                case 'u': case 'µ': return 1e-6;
                case 'm': return 1e-3;
                case 'K': case 'k': case 'к': return 1e3;
                case 'M': return 1e6;
                case 'G': case 'Г': return 1e9;
                case 'R': case 'r': case 'Ω': case 'о': return 1;
                case 'М': return 1e6;
                case 'м': return 1e-3;
                default: return 0;
            }
        }

        // ---- CSV ------------------------------------------------------------------------------

        /// <summary>Split one line, honouring double quotes ("" inside quotes is a quote).</summary>
        public static string[] SplitLine(string line, char sep)
        {
            List<string> cells = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool quoted = false;
            // A quote anywhere opens a quoted run until the next lone quote, and text after it
            // joins the same cell.
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        { sb.Append('"'); i++; }
                        else
                            quoted = false;
                    }
                    else
                        sb.Append(c);
                    continue;
                }
                if (c == '"')
                { quoted = true; continue; }
                if (c == sep)
                {
                    // Trimming happens after unquoting, so padding inside quotes is removed as
                    // well.
                    cells.Add(sb.ToString().Trim());
                    sb.Length = 0;
                    continue;
                }
                sb.Append(c);
            }
            // The last cell is always added: an empty line gives one empty cell, and a trailing
            // separator gives an extra empty one. a;"b;c";"x ""y""" splits into a, b;c and x "y".
            cells.Add(sb.ToString().Trim());
            return cells.ToArray();
        }

        /// <summary>Quote a cell only when it has to be.</summary>
        public static string Quote(string s, char sep)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            // A cell with the separator, a quote or a newline is wrapped and its quotes doubled,
            // so 5" becomes "5""".
            if (s.IndexOf(sep) >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        /// <summary>
        /// Convert a supplier's own export to one of our CSVs — whatever separator or column names it
        /// came in by — so it can then be spelled into symbols. Returns the number of rows written.
        /// </summary>
        public static int ImportTable(string sourcePath, string targetPath, Dictionary<string, string> columnMap,
            string defaultSymbol, string supplier)
        {
            char sep = ';';
            int rows = 0;
            using (StreamReader r = Open(sourcePath))
            {
                string header = r.ReadLine();
                if (header == null)
                    return 0;
                // The source keeps its own separator, guessed from its header like any catalogue
                // file.
                sep = GuessSeparator(header);
                string[] cols = SplitLine(header, sep);

                // The output has its own fixed head; every mapped column lands in it, every column
                // nobody mapped becomes a parameter under its own name.
                List<string> head = new List<string>();
                // All eleven fixed names are in the alias table, and their positions 0 to 10 must
                // match the switch below. The semicolons in this head also make GuessSeparator
                // pick ';' when the output is loaded.
                head.Add("Артикул"); head.Add("Символ"); head.Add("Наименование"); head.Add("Описание");
                head.Add("Производитель"); head.Add("Корпус"); head.Add("Поставщик"); head.Add("Код поставщика");
                head.Add("Цена"); head.Add("Остаток"); head.Add("Документация");
                List<int> extra = new List<int>();
                for (int i = 0; i < cols.Length; i++)
                {
                    string target;
                    // A header missing from columnMap leaves target null; unlike one mapped to
                    // "параметр", it becomes an extra column only when its header has no role.
                    columnMap.TryGetValue(cols[i], out target);
                    if (string.IsNullOrEmpty(target) || target == "параметр")
                    {
                        // Columns whose header has no role, or that are mapped to "параметр",
                        // become extra columns; a header with a role and no mapping is written
                        // into its fixed slot by the fallback below.
                        if (Role(cols[i]) == null || target == "параметр")
                        {
                            extra.Add(i);
                            head.Add(Quote(cols[i], ';'));
                        }
                    }
                }

                string dir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // Overwrites any existing file; the UTF-8 byte-order mark is what Open's detection
                // reads back.
                using (StreamWriter w = new StreamWriter(targetPath, false, new UTF8Encoding(true)))
                {
                    w.WriteLine(string.Join(";", head.ToArray()));
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        if (line.Length == 0)
                            continue;
                        string[] cells = SplitLine(line, sep);
                        string[] outRow = new string[head.Count];
                        for (int i = 0; i < outRow.Length; i++)
                            outRow[i] = "";
                        // Defaults go in first, so a source column mapped to symbol or supplier
                        // replaces them, even with an empty cell.
                        outRow[1] = defaultSymbol ?? "";
                        outRow[6] = supplier ?? "";
                        for (int i = 0; i < cols.Length && i < cells.Length; i++)
                        {
                            string target;
                            // An explicit mapping wins; with none, the header's own role is used.
                            if (!columnMap.TryGetValue(cols[i], out target) || string.IsNullOrEmpty(target))
                                target = Role(cols[i]);
                            if (string.IsNullOrEmpty(target))
                                continue;
                            // Targets other than the eleven roles, such as "параметр", match no
                            // case and are left out here.
                            switch (target)
                            {
                                case "part": outRow[0] = cells[i]; break;
                                case "symbol": outRow[1] = cells[i]; break;
                                case "value": outRow[2] = cells[i]; break;
                                case "description": outRow[3] = cells[i]; break;
                                case "manufacturer": outRow[4] = cells[i]; break;
                                case "package": outRow[5] = cells[i]; break;
                                case "supplier": outRow[6] = cells[i]; break;
                                case "suppliercode": outRow[7] = cells[i]; break;
                                case "price": outRow[8] = cells[i]; break;
                                case "stock": outRow[9] = cells[i]; break;
                                case "datasheet": outRow[10] = cells[i]; break;
                            }
                        }
                        for (int i = 0; i < extra.Count; i++)
                        {
                            int c = extra[i];
                            // Extras start at slot 11, right after the fixed head, in source
                            // column order.
                            outRow[11 + i] = c < cells.Length ? cells[c] : "";
                        }

                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < outRow.Length; i++)
                        {
                            if (i > 0) sb.Append(';');
                            sb.Append(Quote(outRow[i], ';'));
                        }
                        w.WriteLine(sb.ToString());
                        // Counts rows written; blank source lines are skipped and not counted.
                        rows++;
                    }
                }
            }
            return rows;
        }
    }
}
