/*
 * Parses free-form numeric text into number and unit pairs, and formats numbers back with metric
 * prefixes. Tokens scans a string for places where a number starts. ReadOne reads the number, any
 * exponent and one optional space, then ReadSuffix reads a prefix multiplier and a unit through
 * IsUnitStart, UnitLength and UnitScaled over the Units table. TryParse, Parse, ParseUnit and
 * ParsePlain each pick one value from the Tokens list. Format and its unit wrappers go the other
 * way, producing text with a decimal comma and a Cyrillic prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SchemeEditor.Sim
{
    /// <summary>Число с единицей, например 12,5 В или 470 Ом.</summary>
    public struct Quantity
    {
        public double Value;
        public string Unit;   // "" — только число; "W" — ватты; "C" — градусы

        /// <summary>
        /// Uses invariant culture and appends the unit with no space, so 0.05 with W prints as
        /// 0.05W.
        /// </summary>
        public override string ToString()
        {
            return Value.ToString(CultureInfo.InvariantCulture) + Unit;
        }
    }

    /// <summary>
    /// Единый разбор числовых текстов и вывод чисел в читаемом виде.
    /// Понимает запятую вместо точки, «k» и «u», а также составные единицы
    /// вроде «0,05 Вт» — возвращает все пары число+единица.
    /// </summary>
    public static class SimValue
    {
        /// <summary>
        /// Takes the first number found, whatever its unit; null, empty or digit-free text gives
        /// false and value 0.
        /// </summary>
        public static bool TryParse(string s, out double value)
        {
            List<Quantity> all = Tokens(s);
            if (all.Count == 0) { value = 0; return false; }
            value = all[0].Value;
            return true;
        }

        public static double Parse(string s, double fallback)
        {
            double v;
            return TryParse(s, out v) ? v : fallback;
        }

        /// <summary>Найти число с конкретной единицей, например «W».</summary>
        public static double ParseUnit(string s, string unit, double fallback)
        {
            // Unit is compared with the canonical names in the second column of Units, such as W,
            // Ohm or Ah, not with the text as typed; "0,05 Вт" with W gives 0.05.
            foreach (Quantity q in Tokens(s))
                if (q.Unit == unit) return q.Value;
            return fallback;
        }

        /// <summary>Первое число, у которого либо нет единицы, либо единица
        /// совпала с одной из перечисленных.</summary>
        public static double ParsePlain(string s, double fallback, params string[] units)
        {
            // Tokens with some other unit are skipped, so "5 мА, 3" with no units listed skips
            // 0.005 A and returns 3.
            foreach (Quantity q in Tokens(s))
            {
                if (string.IsNullOrEmpty(q.Unit)) return q.Value;
                for (int i = 0; i < units.Length; i++)
                    if (q.Unit == units[i]) return q.Value;
            }
            return fallback;
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // длинные первыми — «mah» раньше «ah»
        static readonly string[][] Units =
        {
            new[] {"mah", "Ah", "-3"}, new[] {"ма·ч", "Ah", "-3"}, new[] {"мач", "Ah", "-3"},
            new[] {"ah", "Ah", ""}, new[] {"а·ч", "Ah", ""}, new[] {"ач", "Ah", ""},
            new[] {"ohm", "Ohm", ""}, new[] {"ом", "Ohm", ""}, new[] {"ω", "Ohm", ""},
            new[] {"hz", "Hz", ""}, new[] {"гц", "Hz", ""}, new[] {"герц", "Hz", ""},
            new[] {"вт", "W", ""}, new[] {"ватт", "W", ""}, new[] {"w", "W", ""},
            new[] {"гн", "H", ""}, new[] {"генри", "H", ""}, new[] {"h", "H", ""},
            new[] {"в", "V", ""}, new[] {"v", "V", ""},
            new[] {"а", "A", ""}, new[] {"a", "A", ""},
            new[] {"ф", "F", ""}, new[] {"f", "F", ""},
            new[] {"с", "s", ""}, new[] {"s", "s", ""},
            new[] {"%", "%", ""},
            new[] {"°c", "C", ""}, new[] {"°", "C", ""}
        };

        // полные названия единиц: однобуквенная единица, за которой идёт буква,
        // засчитывается только в начале одного из этих слов
        static readonly string[] UnitWords = { "вольт", "ампер", "фарад", "ватт", "герц", "генри",
            "секунд", "volt", "amp", "farad", "watt", "henry", "sec", "ohm" };

        /// <summary>
        /// Scans left to right, stepping one character past anything that cannot start a number and
        /// resuming where ReadOne stopped, so "4k7Ом, 10 В" yields 4700 Ohm and then 10 V.
        /// </summary>
        public static List<Quantity> Tokens(string s)
        {
            var result = new List<Quantity>();
            // Null or empty text gives an empty list, which the Parse helpers turn into their
            // fallback.
            if (string.IsNullOrEmpty(s)) return result;
            int i = 0;
            while (i < s.Length)
            {
                if (!StartsNumber(s, i)) { i++; continue; }
                Quantity q;
                int used = ReadOne(s, i, out q);
                // Keeps the loop advancing even when ReadOne consumed nothing.
                if (used <= i) { i++; continue; }
                result.Add(q);
                i = used;
            }
            return result;
        }

        // число может начинаться точкой или запятой: «.5» и «,5»
        static bool StartsNumber(string s, int i)
        {
            char ch = s[i];
            if (char.IsDigit(ch)) return true;
            if ((ch == '.' || ch == ',') && i + 1 < s.Length && char.IsDigit(s[i + 1])) return true;
            // знак только если перед ним не буква и не цифра — иначе
            // «3-5 мс» дало бы отрицательную пятёрку
            if ((ch == '-' || ch == '+' || ch == '−') && i + 1 < s.Length &&
                (char.IsDigit(s[i + 1]) || s[i + 1] == '.') &&
                (i == 0 || !char.IsLetterOrDigit(s[i - 1]))) return true;
            return false;
        }

        // возвращает позицию после пары; в q — значение и единица, если была
        static int ReadOne(string s, int i, out Quantity q)
        {
            q = new Quantity { Unit = "" };
            double sign = 1;
            int start = i;
            // Both ASCII '-' and the U+2212 minus negate; the sign is applied only at the end, to
            // the scaled value.
            if (s[i] == '-' || s[i] == '−') { sign = -1; i++; }
            else if (s[i] == '+') i++;
            // точка и запятая равноправны; разделитель дробной части берётся только один
            int intStart = i;
            StringBuilder num = new StringBuilder();
            // dot lets only one separator into the number, so "1,2,3" reads 1.2 here and the rest
            // becomes a separate token 0.3.
            bool dot = false;
            while (i < s.Length)
            {
                char ch = s[i];
                if (char.IsDigit(ch)) { num.Append(ch); i++; continue; }
                if ((ch == '.' || ch == ',') && !dot && i + 1 < s.Length && char.IsDigit(s[i + 1]))
                { num.Append('.'); dot = true; i++; continue; }
                break;
            }
            if (num.Length == 0) return start;
            // степень: 1e-5, 2.2e3 — только если после «e» идёт цифра или знак с цифрой,
            // иначе «e» остаётся началом единицы
            if (i + 1 < s.Length && (s[i] == 'e' || s[i] == 'E') &&
                (char.IsDigit(s[i + 1]) ||
                 ((s[i + 1] == '-' || s[i + 1] == '+') && i + 2 < s.Length && char.IsDigit(s[i + 2]))))
            {
                int j = i + 1;
                StringBuilder exp = new StringBuilder("e");
                if (s[j] == '-' || s[j] == '+') { exp.Append(s[j]); j++; }
                while (j < s.Length && char.IsDigit(s[j])) { exp.Append(s[j]); j++; }
                num.Append(exp);
                i = j;
            }
            // The separator was normalized to '.', so invariant parsing reads "2,5" and "2.5"
            // alike as 2.5.
            double body = double.Parse(num.ToString(), NumberStyles.Float, Inv);
            // пробел перед единицей разрешён: «100 mV», «1 k Ω»
            int k = i;
            // Only a single space or no-break space followed by a letter is skipped, so "100 mV"
            // keeps its unit, while "100  mV" with two spaces does not.
            if (k < s.Length && (s[k] == ' ' || s[k] == '\u00A0') && k + 1 < s.Length && char.IsLetter(s[k + 1])) k++;
            double mult;
            int used;
            string unit;
            ReadSuffix(s.Substring(k), out mult, out used, out unit);
            int after = k + used;
            // запись вида «4k7»: множитель стоит на месте запятой, за ним — дробная часть
            if (used > 0 && !dot && after < s.Length && char.IsDigit(s[after]))
            {
                // Example: "4k7" reads body 4, suffix k (×1000), then fraction 7, giving 4.7 ×
                // 1000 = 4700; "4R7" gives 4.7 with unit Ohm. A number that already had a
                // separator is never read this way.
                int e2 = after;
                StringBuilder more = new StringBuilder();
                while (e2 < s.Length && char.IsDigit(s[e2])) more.Append(s[e2++]);
                body = double.Parse(num + "." + more, NumberStyles.Float, Inv);
                after = e2;
                // после дробной части может идти ещё и единица («4k7 Ом»)
                if (string.IsNullOrEmpty(unit))
                {
                    double m2;
                    int u2;
                    string un2;
                    ReadSuffix(s.Substring(after), out m2, out u2, out un2);
                    // Accepts only a unit carrying no prefix of its own, so "4k7Ом" becomes 4700
                    // Ohm, while the m in "4k7m" is left unread.
                    if (m2 == 1 && !string.IsNullOrEmpty(un2)) { unit = un2; after += u2; }
                }
            }
            // Example: "-2.2e3m" gives -1 × 2200 × 0.001 = -2.2.
            q.Value = sign * body * mult;
            q.Unit = unit;
            return after;
        }

        /// <summary>
        /// Reads an optional prefix multiplier, then an optional unit, from the start of r; used
        /// counts the characters consumed, and the defaults are multiplier 1, nothing used and no
        /// unit.
        /// </summary>
        static void ReadSuffix(string r, out double mult, out int used, out string unit)
        {
            mult = 1; used = 0; unit = "";
            if (string.IsNullOrEmpty(r)) return;
            int i = 0;
            // The lower-cased copy serves only the multi-letter prefix checks; the single-letter
            // switch reads r itself, so case matters there: 'M' and Cyrillic 'М' are mega, while
            // 'm' and 'м' are milli.
            string low = r.ToLowerInvariant();
            // «meg» проверяется раньше «m», иначе читалось бы как милли
            if (low.StartsWith("meg", StringComparison.Ordinal)) { mult = 1e6; i = 3; }
            else if (low.StartsWith("мк", StringComparison.Ordinal) || low.StartsWith("µ", StringComparison.Ordinal) ||
                low.StartsWith("μ", StringComparison.Ordinal)) { mult = 1e-6; i = low.StartsWith("мк", StringComparison.Ordinal) ? 2 : 1; }
            else if (IsUnitStart(r, 0) == null)
                switch (r[0])
                {
                    // Prefix letters are tried only when no unit starts at position 0, so "mah" is
                    // read as a unit with its own scale rather than as 'm' plus "ah".
                    case 'p': case 'п': mult = 1e-12; i = 1; break;
                    case 'n': case 'н': mult = 1e-9; i = 1; break;
                    case 'u': mult = 1e-6; i = 1; break;
                    case 'm': case 'м': mult = 1e-3; i = 1; break;
                    case 'K': case 'k': case 'К': case 'к': mult = 1e3; i = 1; break;
                    case 'M': case 'М': mult = 1e6; i = 1; break;
                    case 'G': case 'Г': mult = 1e9; i = 1; break;
                }
            // единица ищется после множителя
            string u = IsUnitStart(r, i);
            // Example: "mV" gets multiplier 0.001 from 'm' and unit V from position 1, with 2
            // characters used.
            int del = 0;
            if (u != null) del = UnitLength(r, i);
            unit = u ?? "";
            used = i + del;
            // единицы с встроенной приставкой («mah», «мач») дают множитель 1e-3
            if (u != null && i == 0 && UnitScaled(r)) mult = 1e-3;
            // «R» без другой единицы — омы
            if (used == 0 && r.Length > 0 && (r[0] == 'R' || r[0] == 'r'))
            { unit = "Ohm"; used = 1; }
        }

        // начинается ли в позиции p слово единицы (регистр не важен, кириллица да).
        // Однобуквенная единица перед буквой засчитывается только в начале слова из UnitWords
        static string IsUnitStart(string r, int p)
        {
            // Returns the canonical unit of the first matching row, or null. A single-letter row
            // followed by a letter counts only when the text begins a word from UnitWords: "volts"
            // gives V, but "hours" gives null.
            if (p >= r.Length) return null;
            string rest = r.Substring(p).ToLowerInvariant();
            // Each row holds the lower-case spelling, the canonical name put into Quantity.Unit,
            // and "-3" when the spelling carries a built-in milli. The first matching row wins, so
            // "вт" must come before "в" and "°c" before "°".
            for (int i = 0; i < Units.Length; i++)
            {
                if (rest.StartsWith(Units[i][0], StringComparison.Ordinal))
                {
                    int len = Units[i][0].Length;
                    if (len < rest.Length && char.IsLetter(rest[len]) && Units[i][0].Length == 1)
                    {
                        bool word = false;
                        foreach (string w in UnitWords)
                            if (rest.StartsWith(w, StringComparison.Ordinal)) word = true;
                        if (!word) continue;
                    }
                    return Units[i][1];
                }
            }
            return null;
        }

        /// <summary>
        /// Looks only at multi-letter rows and answers for the first one r starts with; it runs
        /// only when no prefix was read, so the built-in milli is never stacked on another prefix.
        /// </summary>
        static bool UnitScaled(string r)
        {
            string low = r.ToLowerInvariant();
            foreach (string[] u in Units)
                if (low.StartsWith(u[0], StringComparison.Ordinal) && u[0].Length > 1) return u[2] == "-3";
            return false;
        }

        /// <summary>
        /// Matched spelling stretched over following letters, up to six in all, so whole words are
        /// consumed: "volts" counts 5, while "seconds" counts 6 and leaves the final s as plain
        /// text.
        /// </summary>
        static int UnitLength(string r, int p)
        {
            string rest = r.Substring(p).ToLowerInvariant();
            foreach (string[] u in Units)
            {
                if (rest.StartsWith(u[0], StringComparison.Ordinal))
                {
                    int len = u[0].Length;
                    while (p + len < r.Length && char.IsLetter(r[p + len]) && len < 6) len++;
                    return len;
                }
            }
            return 0;
        }

        /// <summary>Число в читаемом виде с приставкой: «4,52 В», «1,80 кОм».</summary>
        public static string Format(double v, string unit)
        {
            if (double.IsNaN(v)) return "—";
            if (double.IsInfinity(v)) return v > 0 ? "∞" : "−∞";
            double a = Math.Abs(v);
            string[] p = { "п", "н", "мк", "м", "", "к", "М", "Г" };
            // idx indexes p: 4 means no prefix, and each step is a factor of 1000.
            int idx = 4;
            if (a > 0)
            {
                // Example: 0.00047 gives floor(-3.33 / 3) = -2, so idx is 2 and the display is 470
                // with мк; 1800 gives idx 5, "1,80 кОм". After clamping, 5e12 shows as "5000 Г".
                idx = (int)Math.Floor(Math.Log10(a) / 3) + 4;
                if (idx < 0) idx = 0;
                if (idx > 7) idx = 7;
            }
            // величины меньше 1e-15 показываются нулём
            if (a < 1e-15) { idx = 4; v = 0; }
            double disp = v / Math.Pow(1000, idx - 4);
            string s;
            double ad = Math.Abs(disp);
            // Fewer decimals as the number grows keep about three significant figures: 470, 47,0,
            // 4,70.
            if (ad >= 100) s = disp.ToString("0", Inv);
            else if (ad >= 10) s = disp.ToString("0.0", Inv);
            else s = disp.ToString("0.00", Inv);
            // StartsNumber and ReadOne both accept the decimal comma and the U+2212 minus.
            s = s.Replace('.', ',').Replace('-', '−');
            return s + " " + p[idx] + unit;
        }

        public static string Volts(double v) => Format(v, "В");
        public static string Amps(double v) => Format(v, "А");
        public static string Watts(double v) => Format(v, "Вт");
        public static string Ohms(double v) => Format(v, "Ом");
        public static string Hertz(double v) => Format(v, "Гц");
        public static string Seconds(double v) => Format(v, "с");

        public static string Percent(double frac)
        {
            // Example: 0.456 gives "46 %"; Math.Round rounds halves to even, so 0.125 gives "12
            // %".
            return (Math.Round(frac * 100)).ToString(Inv) + " %";
        }
    }
}
