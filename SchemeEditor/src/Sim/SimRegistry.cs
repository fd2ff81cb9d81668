/*
 * Builds a simulation model for a schematic symbol by looking its symbol id up in a
 * case-insensitive table of builder actions, which the static constructor fills once. A second
 * table of rule overrides is checked first. Create tries an override and then the built-in
 * builder. CreateBuiltIn skips overrides, so a part can be put back on its standard model.
 * Fallback handles unknown symbols by designator prefix, then by supply pins, and otherwise marks
 * the part as not simulated. The passive helpers here read the value through PartBuild, add
 * elements, and fill Kind, notes and limits; the other partial files reuse them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using SchemeEditor.Model;

namespace SchemeEditor.Sim
{
    /// <summary>Сборка модели по обозначению условного графического изображения (УГО).</summary>
    public static partial class SimRegistry
    {
        /// <summary>
        /// Maps symbol id to builder; lookups ignore case, so "Resistor" and "resistor" share one
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, Action<PartBuild>> Map =
            new Dictionary<string, Action<PartBuild>>(StringComparer.OrdinalIgnoreCase);

        // переопределения УГО: позже заданное выигрывает
        private static readonly Dictionary<string, Func<PartBuild, bool>> Overrides =
            new Dictionary<string, Func<PartBuild, bool>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Group order matters only when two groups register the same id: Reg overwrites, so the
        /// group called later wins.
        /// </summary>
        static SimRegistry()
        {
            RegisterPassives();
            RegisterSources();
            RegisterSemis();
            RegisterSwitches();
            RegisterChips();
            RegisterLoads();
            RegisterModules();
            RegisterM5Sensors();
            RegisterArduino();
        }

        private static void Reg(Action<PartBuild> f, params string[] ids)
        {
            // Uses indexer assignment rather than Add, so a repeated id replaces the earlier
            // builder instead of throwing.
            foreach (var id in ids) Map[id] = f;
        }

        /// <summary>Переопределение по УГО правилами схемы.</summary>
        public static void Override(string symbolId, Func<PartBuild, bool> build)
        {
            // A null symbolId throws here, because the dictionary rejects null keys.
            Overrides[symbolId] = build;
        }

        /// <summary>Текущее переопределение УГО, если есть.</summary>
        public static Func<PartBuild, bool> CurrentOverride(string symbolId)
        {
            Func<PartBuild, bool> f;
            return !string.IsNullOrEmpty(symbolId) && Overrides.TryGetValue(symbolId, out f) ? f : null;
        }

        public static bool Create(string symbolId, PartBuild b)
        {
            Func<PartBuild, bool> over;
            // An override that returns false counts as declining, and the built-in builder then
            // runs on the same PartBuild.
            if (!string.IsNullOrEmpty(symbolId) && Overrides.TryGetValue(symbolId, out over) && over(b)) return true;
            return CreateBuiltIn(symbolId, b);
        }

        /// <summary>Встроенная модель без переопределений (для «восстановить стандартное»).</summary>
        public static bool CreateBuiltIn(string symbolId, PartBuild b)
        {
            Action<PartBuild> f;
            // An empty or unregistered id returns false without touching the part, which leaves
            // the caller to use Fallback.
            if (string.IsNullOrEmpty(symbolId) || !Map.TryGetValue(symbolId, out f)) return false;
            f(b);
            return true;
        }

        /// <summary>Есть ли правило в каталоге (встроенное или переопределение).</summary>
        public static bool Known(string symbolId)
        {
            // Null is looked up as an empty key, so Known(null) returns false instead of throwing.
            return Map.ContainsKey(symbolId ?? "") || Overrides.ContainsKey(symbolId ?? "");
        }

        public static void Fallback(PartBuild b)
        {
            var pre = Prefix(b.Des);
            int pins = b.Symbol != null ? b.Symbol.Pins.Count : 0;
            // Only two-pin symbols, or symbol-less parts whose pin map has two entries, get a
            // primitive by prefix. For example, "R5" with two pins and no usable value becomes a
            // 10 kΩ resistor.
            if (pins == 2 || (pins == 0 && b.PinMapCount() == 2))
            {
                // Pin numbers come from the symbol when there is one, else "1" and "2".
                var p1 = FirstPin(b, 0);
                var p2 = FirstPin(b, 1);
                switch (pre)
                {
                    case "R": Resistor(b, p1, p2, 10000); return;
                    case "C": Cap(b, p1, p2, 1e-7, false); return;
                    case "L": Coil(b, p1, p2, 1e-3); return;
                    case "VD":
                    case "D": Diode(b, p1, p2, ""); return;
                    case "HL":
                    case "LED": Led(b, p1, p2, false); return;
                }
            }

            // BlackBoxByPins needs symbol pins, so symbol-less parts go straight to not simulated.
            if (b.Symbol != null && BlackBoxByPins(b)) return;
            b.Part.NotSimulated = true;
            b.Part.Kind = b.Symbol != null ? b.Symbol.Name : "символ";
            b.Part.ModelNote = "вне расчёта: модели нет";
        }

        /// <summary>
        /// Returns the symbol's pin number at index, or the 1-based position as text when there is
        /// no symbol or the index is past its pins.
        /// </summary>
        internal static string FirstPin(PartBuild b, int index)
        {
            if (b.Symbol != null && index < b.Symbol.Pins.Count) return b.Symbol.Pins[index].Number;
            return (index + 1).ToString();
        }

        /// <summary>
        /// Drops any path up to the last '.' or '-', then keeps the leading non-digit run in upper
        /// case: "a1.r12" → "R", "VD3" → "VD", "X-LED2" → "LED".
        /// </summary>
        internal static string Prefix(string des)
        {
            if (string.IsNullOrEmpty(des)) return "";
            var s = des;
            int dot = s.LastIndexOfAny(new[] { '.', '-' });
            if (dot >= 0) s = s.Substring(dot + 1);
            int i = 0;
            while (i < s.Length && !char.IsDigit(s[i])) i++;
            return s.Substring(0, i).ToUpperInvariant();
        }

        // условное обозначение с выводами питания — чёрный ящик по току питания
        private static bool BlackBoxByPins(PartBuild b)
        {
            string vccP = null, gndP = null;
            foreach (var sp in b.Symbol.Pins)
            {
                var nm = (sp.Name ?? "").ToUpperInvariant();
                // The first ground-like name and the first supply-like name win. Any name starting
                // with GND counts as ground, and a pin taken as ground is never also taken as
                // supply.
                if (gndP == null && (nm == "GND" || nm == "VSS" || nm == "GND1" || nm.StartsWith("GND") || nm == "V-"))
                { gndP = sp.Number; continue; }
                if (vccP == null && (nm == "VCC" || nm == "VDD" || nm == "VIN" || nm == "5V" || nm == "3V3"
                    || nm == "V+" || nm == "VCCIO" || nm == "+V" || nm == "VBUS"))
                    vccP = sp.Number;
            }
            // Both a supply pin and a ground pin are required; otherwise the caller marks the part
            // as not simulated.
            if (vccP == null || gndP == null) return false;
            var L = b.Add(new PowerLoad(b.Pin(vccP), b.Pin(gndP)));
            // Models the part as a fixed 5 mA draw between the two pins, with Vmin 1.8 V.
            L.Current = 5e-3; L.Vmin = 1.8;
            b.Part.BlackBox = true;
            b.Part.Kind = b.Symbol.Name;
            b.Part.ModelNote = "чёрный ящик: учтён только ток питания ≈ 5 мА";
            return true;
        }

        // ---------- пассивные примитивы ----------

        internal static Resistor Resistor(PartBuild b, string p1, string p2, double fallback)
        {
            // A value that parses to zero or below falls back to the caller's default.
            double R = b.Num(fallback, "Ohm");
            if (R <= 0) R = fallback;
            var el = b.Add(new Resistor(b.Pin(p1), b.Pin(p2), R));
            b.Part.Kind = "резистор " + SimValue.Ohms(R);

            // Power rating comes from a W figure in the value, then from the Мощность field, else
            // 0.25 W.
            double P = SimValue.ParseUnit(b.Value, "W", 0.0);
            if (P <= 0) P = SimValue.Parse(b.Field("Мощность"), 0.25);
            b.Part.Limits.MaxPower = P;
            return el;
        }

        internal static Capacitor Cap(PartBuild b, string p1, string p2, double fallback, bool polar)
        {
            double C = b.Num(fallback, "F");
            if (C <= 0) C = fallback;
            var el = b.Add(new Capacitor(b.Pin(p1), b.Pin(p2), C));
            b.Part.Kind = (polar ? "конденсатор электролит. " : "конденсатор ") + SimValue.Format(C, "Ф");
            // Voltage rating comes from a V figure in the value, then from the Напряжение field;
            // it is 0 when neither gives one.
            b.Part.Limits.MaxVoltage = b.Unit("V", 0);
            if (b.Part.Limits.MaxVoltage <= 0) b.Part.Limits.MaxVoltage = SimValue.ParseUnit(b.Field("Напряжение"), "V", 0.0);
            if (polar)
            {
                b.Part.PolarCap = true;
                // Polar capacitors get a fixed 1 V reverse limit.
                b.Part.Limits.MaxReverse = 1.0;
            }
            return el;
        }

        internal static Inductor Coil(PartBuild b, string p1, string p2, double fallback)
        {
            double L = CoilValue(b, fallback);
            var el = b.Add(new Inductor(b.Pin(p1), b.Pin(p2), L, CoilResistance(b, L)));
            b.Part.Kind = "катушка " + SimValue.Format(L, "Гн");
            b.Part.IsWireLike = true;
            return el;
        }

        /// <summary>Индуктивность по номиналу (Гн): с единицей, по числу витков или по виду катушки.</summary>
        internal static double CoilValue(PartBuild b, double fallback)
        {
            string low = b.Lower;
            double raw = SimValue.ParseUnit(b.Value, "H", 0);
            if (raw > 0) return raw;
            // Turns rule: with the ind-core symbol, "20 вит" gives 1e-7·20² = 40 µH. Ferrite
            // symbol or text uses 5e-8, plain coils 1.5e-8. With no number, control falls through
            // to the later rules.
            if (low.Contains("вит")) // число витков: L = μ·n²
            {
                double n = b.Num(0);
                double mu = b.C.SymbolId == "ind-ferrite" || low.Contains("ферр") ? 5e-8 : (b.C.SymbolId == "ind-core" ? 1e-7 : 1.5e-8);
                if (n > 0) return mu * n * n;
            }
            if (low.Contains("магн") || low.Contains("антенн"))
                return 300e-6; // 300 мкГн: на 5 МГц ≈ 9 кОм
            // A trailing R, as in "1R", means 1 µH; this check runs only after unit and turns
            // parsing have failed.
            if (b.Value.Trim().EndsWith("R", StringComparison.OrdinalIgnoreCase))
                return 1e-6; // «1R» — 1 мкГн
            if (low.Contains("феррит")) return 10e-6;

            double num = b.Num(0); // число без единицы меньше 10 — в генри
            // A bare number between 0 and 10 is taken as henries; larger bare numbers fall to the
            // default.
            if (num > 0 && num < 10.0) return num;
            return fallback;
        }

        /// <summary>Сопротивление обмотки: из номинала в омах, иначе по индуктивности, Ом.</summary>
        internal static double CoilResistance(PartBuild b, double l)
        {
            double raw = SimValue.ParseUnit(b.Value, "Ohm", 0);
            if (raw > 0) return raw;
            // Winding resistance is 0.05 + 30·L, clamped to 5 mΩ–50 Ω: 1 mH → 0.08 Ω, 10 mH → 0.35
            // Ω, 2 H → 50 Ω.
            return Math.Max(5e-3, Math.Min(50.0, 0.05 + 30 * l));
        }
    }
}
