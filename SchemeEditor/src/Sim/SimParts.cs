/*
 * Turns a component's marking or value text into electrical model parameters. It uppercases and
 * strips the text, then matches it as substrings against known part-number lists, with the first
 * matching branch winning. Typical defaults are filled in first or used as the fallback branch. A
 * current, voltage or power written in the text with its unit can then override the table values.
 * The model objects are new on each call, except that Regulator writes into a LinearRegulator the
 * caller passes in. Nothing is stored between calls, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SchemeEditor.Sim
{
    /// <summary>Эквивалентные цепи активных компонентов: диоды 1N4148/1N4007/Шоттки/Д9, стабилитроны, светодиоды, ограничители, транзисторы, ОУ, МОП, полевые, IGBT, стабилизаторы.</summary>
    public static class SimParts
    {
        /// <summary>
        /// Null becomes empty, then the text is uppercased and all spaces and hyphens are removed,
        /// so "1n 4148" and "1N-4148" both become "1N4148". Because hyphens are removed, text that
        /// needs a dash, such as a negative number, must be read from the raw value instead.
        /// </summary>
        static string Norm(string s) => (s ?? "").ToUpperInvariant().Replace(" ", "").Replace("-", "");
        static bool Has(string value, params string[] names)
        {
            // Both the value and each name are passed through Norm, so matching ignores case,
            // spaces and hyphens. It is a plain substring test, so a short name matches anywhere
            // inside a longer marking.
            string v = Norm(value);
            foreach (string n in names) if (v.Contains(Norm(n))) return true;
            return false;
        }

        /// <summary>Выпрямительный или диод Шоттки по обозначению.</summary>
        public static DiodeModel Diode(string value, string kind)
        {
            DiodeModel m = new DiodeModel();
            string v = value ?? "";
            // Schottky is tested first, so its short names such as "SR" or "SK" take precedence
            // over every later family; 1SS switching diodes, which hold "SS1" or "SS3", are left
            // to their own family. An explicit "schottky" kind selects this branch whatever the
            // marking says.
            if (kind == "schottky" || !Has(v, "1SS") && Has(v, "1N58", "SS1", "SS2", "SS3", "SS5", "SR", "BAT", "SB5", "MBR", "SK", "ШОТТКИ"))
            {
                m.Name = "Шоттки";
                m.Is = 3e-6; m.N = 1.1; m.Rs = 0.05; m.MaxCurrent = 1; m.MaxReverse = 40;
                // These two size checks run in order, so a marking that contains names from both
                // lists ends with the 5 A value.
                if (Has(v, "SS3", "SK3", "1N582", "MBR3")) m.MaxCurrent = 3;
                if (Has(v, "SS5", "SB5", "MBR10", "SR10")) m.MaxCurrent = 5;
            }
            // Silicon КД diodes (КД202, КД226) hold the germanium "Д2" and are left out here.
            else if (!Has(v, "КД") && Has(v, "Д9", "Д2", "Д18", "Д311", "1N60", "1N34", "GE", "ГЕРМАН", "AA1"))
            {
                m.Name = "германиевый";
                m.Is = 2e-7; m.N = 1.3; m.Rs = 20; m.MaxCurrent = 0.03; m.MaxReverse = 30; m.Cj = 1e-12;
            }
            else if (Has(v, "1N4148", "1N914", "КД522", "КД521", "LL4148", "BAV", "1SS"))
            {
                m.Name = "1N4148";
                m.Is = 2.5e-9; m.N = 1.75; m.Rs = 0.6; m.MaxCurrent = 0.3; m.MaxReverse = 100; m.Cj = 4e-12;
            }
            else if (Has(v, "1N54", "6A", "10A10", "FR60"))
            {
                m.Name = "выпрямительный 3 А";
                m.Is = 1e-8; m.N = 1.8; m.Rs = 0.02; m.MaxCurrent = 3; m.MaxReverse = 1000;
            }
            else
            {
                // The marking is kept as the name only when it contains "1N400". The
                // reverse-voltage checks below narrow the 1000 V default for three grades. Any
                // other 1N400x grade keeps 1000.
                m.Name = Has(v, "1N400") ? Norm(v) : "1N4007";
                m.Is = 7e-9; m.N = 1.8; m.Rs = 0.035; m.MaxCurrent = 1; m.MaxReverse = 1000;
                if (Has(v, "1N4001")) m.MaxReverse = 50;
                if (Has(v, "1N4002")) m.MaxReverse = 100;
                if (Has(v, "1N4004")) m.MaxReverse = 400;
            }
            // This runs after every branch, so a positive current written in amps replaces the
            // family's MaxCurrent. With 0 passed as the fallback, anything not above zero leaves
            // the table value in place.
            double imax = SimValue.ParseUnit(v, "A", 0);
            if (imax > 0) m.MaxCurrent = imax;
            return m;
        }

        /// <summary>Стабилитрон: напряжение стабилизации по обозначению 1N4728…1N4752, 6V2, 12В, BZX xxС…, просто числом.</summary>
        public static DiodeModel Zener(string value)
        {
            DiodeModel m = new DiodeModel();
            // The voltage is worked out once and drives both the name and BV. BV is the breakdown
            // voltage, with a 1 mA reverse test current and NBV setting how sharp the knee is.
            double vz = ZenerVoltage(value);
            m.Name = "стабилитрон " + vz.ToString("0.##", CultureInfo.InvariantCulture) + " В";
            m.Is = 1e-12;
            m.N = 1.6;
            m.Rs = 1.5;
            m.BV = vz;
            m.IBV = 1e-3;
            m.NBV = 1.2;
            // The watt rating uses 0.5 as the fallback argument. The current limit is power
            // divided by voltage, with the voltage floored at 1. With 0.5 W and 5.1 V the limit is
            // about 0.098 A. A 0.8 V result is divided by 1, giving 0.5 A.
            double p = SimValue.ParseUnit(value, "W", 0.5);
            m.MaxPower = p;
            m.MaxCurrent = p / Math.Max(1, vz);
            // A very large MaxReverse means reverse voltage is never treated as over-limit.
            // Breakdown is the intended way for this model to conduct.
            m.MaxReverse = 1e9;
            return m;
        }

        /// <summary>
        /// Tries four sources in a fixed order and returns the first that succeeds. First a 1N47xx
        /// table lookup, then the last token carrying a V unit, then the number after the last C,
        /// then the whole text as a bare number. If none of these succeeds, it returns 5.1.
        /// </summary>
        public static double ZenerVoltage(string value)
        {
            string v = value ?? "";
            int at = v.ToUpperInvariant().IndexOf("1N47", System.StringComparison.Ordinal);
            // Needs two characters after "1N47" that parse as an integer. The search is on
            // uppercased text, but Substring reads the original string, which has the same length.
            if (at >= 0 && v.Length >= at + 6 && int.TryParse(v.Substring(at + 4, 2), out int k))
            {
                double[] t = { 3.3, 3.6, 3.9, 4.3, 4.7, 5.1, 5.6, 6.2, 6.8, 7.5, 8.2, 9.1, 10, 11, 12, 13, 15, 16, 18, 20, 22, 24, 27, 30, 33 };
                // The table starts at suffix 28. For "1N4733", k is 33, so i is 5 and the result
                // is 5.1. Suffixes below 28 or above 52 fall through to the later rules.
                int i = k - 28;
                if (i >= 0 && i < t.Length) return t[i];
            }
            // 6V2 / 12В: номинал напряжения с единицей В (последний из найденных).
            List<Quantity> toks = SimValue.Tokens(v);
            // Tokens are scanned from the end, so the last voltage-carrying token wins. Its
            // absolute value is taken, so a negative written voltage still gives a positive
            // breakdown.
            for (int i = toks.Count - 1; i >= 0; i--) if (toks[i].Unit == "V") return Math.Abs(toks[i].Value);
            // Число после последней буквы C в обозначении (BZX55C15 = 15).
            int c = v.ToUpperInvariant().LastIndexOf('C');
            // The number must be strictly between 1 and 400. This stops a stray C followed by a
            // small or huge number being taken as the voltage.
            if (c >= 0 && c + 1 < v.Length && SimValue.TryParse(v.Substring(c + 1), out double code) && code > 1 && code < 400) return code;
            if (SimValue.TryParse(v, out double bare) && bare > 1 && bare < 400) return bare;
            return 5.1;
        }

        /// <summary>Светодиод: вольтамперная зависимость как у диода, цвет и прямое напряжение по обозначению.</summary>
        public static DiodeModel Led(string value, bool infrared)
        {
            DiodeModel m = new DiodeModel();
            m.IsLed = true;
            m.N = 2.0;
            m.Rs = 8;
            m.MaxCurrent = 0.03;
            m.MaxReverse = 5;
            m.LedNominal = 0.02;
            string low = (value ?? "").ToLowerInvariant();
            // Red is the default, used when no colour word is found. The infrared test comes
            // first, so text containing "940" or "850" is infrared even if it also names a colour.
            double vf = 1.95;
            m.LedColor = "#ff2020";
            m.Name = "светодиод красный";
            if (infrared || low.Contains("ик") || low.Contains("ir") || low.Contains("940") || low.Contains("850"))
            {
                vf = 1.25; m.N = 1.6; m.Rs = 2; m.LedColor = "#b0306a"; m.Name = "ИК-светодиод"; m.MaxCurrent = 0.1; m.LedNominal = 0.05;
            }
            else if (low.Contains("жёлт") || low.Contains("желт") || low.Contains("yellow")) { vf = 2.05; m.LedColor = "#ffd400"; m.Name = "светодиод жёлтый"; }
            else if (low.Contains("оранж") || low.Contains("orange")) { vf = 2.0; m.LedColor = "#ff8a00"; m.Name = "светодиод оранжевый"; }
            else if (low.Contains("зел") || low.Contains("green")) { vf = 2.2; m.LedColor = "#20e040"; m.Name = "светодиод зелёный"; }
            else if (low.Contains("син") || low.Contains("blue") || low.Contains("голуб")) { vf = 3.0; m.LedColor = "#2080ff"; m.Name = "светодиод синий"; }
            else if (low.Contains("бел") || low.Contains("white")) { vf = 3.05; m.LedColor = "#f4f4ff"; m.Name = "светодиод белый"; }
            else if (low.Contains("уф") || low.Contains("uv")) { vf = 3.3; m.LedColor = "#9a40ff"; m.Name = "светодиод УФ"; }
            // Is is derived from the chosen forward voltage at 0.020 A together with N and Rs. It
            // must therefore come after the branch that may have changed N and Rs, as the infrared
            // branch does.
            m.Is = DiodeModel.IsFor(vf, 0.020, m.N, m.Rs);
            double i = SimValue.ParseUnit(value, "A", 0);
            // A written current is taken as the nominal current, and the limit is set 50 % above
            // it. For example, 0.02 A gives a MaxCurrent of 0.03 A.
            if (i > 0) { m.MaxCurrent = i * 1.5; m.LedNominal = i; }
            return m;
        }

        /// <summary>Ограничитель напряжения (TVS): напряжение ограничения из обозначения, либо по номиналу.</summary>
        public static DiodeModel Clamp(string value, double fallbackVolts, bool bidirectional)
        {
            DiodeModel m = new DiodeModel();
            double vz = 0;
            string v = Norm(value);
            // The D must not be the first character, and three characters must follow it. The
            // first two digits are the mantissa and the third is a power of ten, using integer
            // division. So "150" gives 15 × 10^0 = 15 V, and "121" gives 12 × 10^1 = 120 V.
            int dAt = v.IndexOf('D');
            if (dAt > 0 && dAt + 4 <= v.Length && int.TryParse(v.Substring(dAt + 1, 3), out int code))
                vz = (code / 10) * Math.Pow(10, code % 10);
            if (vz <= 0)
            {
                int jAt = v.IndexOf("J", System.StringComparison.Ordinal);
                // Only tried when the D rule gave nothing. The number after the first J is
                // multiplied by 1.11, so a parsed 5 gives 5.55 V.
                if (jAt >= 0 && SimValue.TryParse(v.Substring(jAt + 1), out double vc) && vc > 1) vz = vc * 1.11;
            }
            if (vz <= 0) vz = SimValue.ParseUnit(value, "V", 0);
            // Each rule runs only if the earlier ones left vz at zero or below. The caller's
            // fallback is therefore the last resort, and it is used as given.
            if (vz <= 0) vz = fallbackVolts;
            m.Name = "ограничитель " + vz.ToString("0.#", CultureInfo.InvariantCulture) + " В";
            m.Is = 1e-12; m.N = 1.5; m.Rs = 0.5;
            m.BV = vz; m.IBV = 1e-3; m.NBV = 2;
            m.Bidirectional = bidirectional;
            m.MaxCurrent = 10; m.MaxReverse = 1e9; m.MaxPower = 1;
            return m;
        }

        public static BjtModel Bjt(string value, bool pnp)
        {
            // Defaults are set before matching, so an unrecognised marking keeps this small-signal
            // model. The name follows the pnp argument. The polarity always comes from the caller
            // and is never read from the marking.
            BjtModel m = new BjtModel { Pnp = pnp, Name = pnp ? "BC557" : "BC547", Is = 2e-14, Bf = 250, Br = 6, Va = 60,
                MaxIc = 0.1, MaxVce = 45, MaxPower = 0.5, Cbe = 1e-11, Cbc = 3e-12 };
            string v = value ?? "";
            // Each recognised family renames the model to the normalised marking and overrides
            // only the fields it lists. Every unlisted field keeps the default from the
            // initialiser.
            if (Has(v, "2N3904", "2N3906")) { m.Name = Norm(v); m.Bf = 200; m.MaxIc = 0.2; m.MaxVce = 40; m.MaxPower = 0.6; }
            else if (Has(v, "2N2222", "PN2222", "2N2907")) { m.Name = Norm(v); m.Is = 1.4e-14; m.Bf = 200; m.MaxIc = 0.8; m.MaxVce = 40; m.MaxPower = 0.6; }
            else if (Has(v, "S9014", "S9015", "C945")) { m.Name = Norm(v); m.Bf = 300; m.MaxIc = 0.1; m.MaxVce = 45; m.MaxPower = 0.45; }
            else if (Has(v, "S9018", "BF199", "2SC9018")) { m.Name = Norm(v); m.Bf = 100; m.MaxIc = 0.05; m.MaxVce = 15; m.MaxPower = 0.4; m.Cbe = 2e-12; m.Cbc = 6e-13; }
            else if (Has(v, "S8050", "S8550")) { m.Name = Norm(v); m.Bf = 200; m.MaxIc = 0.7; m.MaxVce = 25; m.MaxPower = 1; }
            else if (Has(v, "КТ315", "КТ361", "KT315", "KT361")) { m.Name = Norm(v); m.Bf = 80; m.MaxIc = 0.1; m.MaxVce = 20; m.MaxPower = 0.15; }
            else if (Has(v, "КТ3102", "КТ3107")) { m.Name = Norm(v); m.Bf = 300; m.MaxIc = 0.1; m.MaxVce = 30; m.MaxPower = 0.25; }
            else if (Has(v, "BD139", "BD140", "КТ815", "КТ814")) { m.Name = Norm(v); m.Is = 1e-13; m.Bf = 80; m.MaxIc = 1.5; m.MaxVce = 80; m.MaxPower = 12.5e-1; m.Cbe = 5e-11; m.Cbc = 2e-11; }
            else if (Has(v, "TIP41", "TIP42", "TIP31", "TIP32", "КТ819", "КТ818", "2N3055")) { m.Name = Norm(v); m.Is = 5e-13; m.Bf = 50; m.MaxIc = 6; m.MaxVce = 60; m.MaxPower = 2; m.Cbe = 2e-10; m.Cbc = 6e-11; }
            else if (Has(v, "TIP120", "TIP122", "TIP125", "TIP127", "BD677", "КТ829")) { m.Name = Norm(v); m.Is = 1e-13; m.Bf = 80; m.MaxIc = 5; m.MaxVce = 60; m.MaxPower = 2; }
            return m;
        }

        public static FetModel Fet(string value, bool pChannel, bool depletion, bool jfet)
        {
            FetModel m = new FetModel { PChannel = pChannel };
            string v = value ?? "";
            if (jfet)
            {
                // The default Idss and pinch-off apply when no listed marking is found.
                double idss = 0.005, vp = 2.0;
                if (Has(v, "J201")) { idss = 0.0006; vp = 0.8; }
                else if (Has(v, "J310", "J309")) { idss = 0.03; vp = 3.0; }
                else if (Has(v, "BF245", "2N5457", "КП303", "KP303")) { idss = 0.003; vp = 2.0; }
                m.Jfet = true;
                m.BodyDiode = false;
                m.Vth = -vp;
                // Kp comes from the square-law relation Idss = Kp·Vp²/2. For 0.005 A and 2 V, that
                // gives 0.0025. The limit is three times Idss, so 0.015 A.
                m.Kp = 2 * idss / (vp * vp);
                m.Lambda = 0.01;
                m.MaxId = idss * 3;
                m.MaxVds = 25;
                m.MaxPower = 0.3;
                m.MaxVgs = 25;
                m.Name = "полевой с p-n затвором";
                // Returns early, so the JFET path never reaches the MOSFET branches. It also
                // ignores the depletion flag.
                return m;
            }
            m.Name = pChannel ? "МОП P" : "МОП N";
            if (depletion)
            {
                // The depletion path ignores the marking entirely and always returns this fixed
                // model.
                m.Vth = -2; m.Kp = 0.05; m.MaxId = 0.1; m.MaxVds = 60; m.MaxPower = 0.5; m.BodyDiode = true;
                m.Name = "МОП обеднённый";
                return m;
            }
            if (Has(v, "2N7000", "BS170", "2N7002", "BSS138", "КП501"))
            {
                // The BS170 gets a higher current limit than the other four. BSS138 then lowers
                // Vth and MaxVds after the shared values are set.
                m.Name = Norm(v); m.Vth = 2.1; m.Kp = 0.1; m.MaxId = Has(v, "BS170") ? 0.5 : 0.2; m.MaxVds = 60; m.MaxPower = 0.4; m.Cgs = 3e-11;
                if (Has(v, "BSS138")) { m.Vth = 1.3; m.MaxVds = 50; }
            }
            else if (Has(v, "IRLZ44", "IRL540", "IRLZ34", "IRL3705", "IRLB")) { m.Name = Norm(v); m.Vth = 1.5; m.Kp = 13; m.MaxId = 40; m.MaxVds = 55; m.MaxPower = 2; m.Cgs = 2e-9; }
            else if (Has(v, "IRFZ44", "IRF3205", "IRFZ48", "IRF1405")) { m.Name = Norm(v); m.Vth = 3; m.Kp = 8; m.MaxId = 49; m.MaxVds = 55; m.MaxPower = 2; m.Cgs = 1.8e-9; }
            else if (Has(v, "IRF9540", "IRF9530", "IRF5305", "IRF9Z34")) { m.Name = Norm(v); m.Vth = 3; m.Kp = 3; m.MaxId = 19; m.MaxVds = 100; m.MaxPower = 2; m.Cgs = 1.4e-9; m.PChannel = true; }
            else if (Has(v, "IRF540", "IRF530", "IRF640")) { m.Name = Norm(v); m.Vth = 3; m.Kp = 3.2; m.MaxId = 28; m.MaxVds = 100; m.MaxPower = 2; m.Cgs = 1.7e-9; }
            else if (Has(v, "IRF740", "IRF840")) { m.Name = Norm(v); m.Vth = 3; m.Kp = 1.2; m.MaxId = 10; m.MaxVds = 400; m.MaxPower = 2; m.Cgs = 1.3e-9; }
            else if (Has(v, "AO3401", "SI2301", "AO3407")) { m.Name = Norm(v); m.Vth = 0.9; m.Kp = 6; m.MaxId = 4; m.MaxVds = 30; m.MaxPower = 1.2; m.Cgs = 6e-10; m.PChannel = true; }
            else if (Has(v, "AO3400", "SI2302")) { m.Name = Norm(v); m.Vth = 1.0; m.Kp = 8; m.MaxId = 5.7; m.MaxVds = 30; m.MaxPower = 1.2; m.Cgs = 6e-10; }
            else
            {
                double imax = SimValue.ParseUnit(v, "A", 0);
                m.Vth = 2.5;
                // For an unmatched marking, a written current above 5 A selects the steeper Kp.
                // With no current written, the limit defaults to 10 A.
                m.Kp = imax > 5 ? 6 : 1.0;
                m.MaxId = imax > 0 ? imax : 10;
                m.MaxVds = 60;
                m.MaxPower = 2;
                m.Cgs = 1e-9;
                m.Name = imax > 0 ? "силовой МОП на " + SimValue.Amps(imax) : "МОП типовой";
            }
            return m;
        }

        /// <summary>IGBT: полевой транзистор на высокое напряжение.</summary>
        public static FetModel Igbt(string value)
        {
            // Built on the enhancement N-channel MOSFET result for the same text. Only the listed
            // fields are replaced, so values such as Cgs and MaxPower come from whichever Fet
            // branch matched.
            FetModel m = Fet(value, false, false, false);
            m.Name = "IGBT";
            m.Vth = 5;
            m.Kp = 5;
            m.MaxVds = 600;
            m.MaxId = 20;
            return m;
        }

        public static OpAmpModel OpAmp(string value)
        {
            OpAmpModel m = new OpAmpModel();
            string v = value ?? "";
            // Families are tried in order, and the first substring match wins. LM358 and any
            // unrecognised text share the final branch, and only its name differs.
            if (Has(v, "LM324", "LM2902")) { m.Name = "LM324"; m.Gbw = 1e6; m.SlewRate = 5e5; m.HeadHigh = 1.5; m.HeadLow = 0.02; m.Iq = 0.00025; m.MaxSupply = 32; m.MinSupply = 3; }
            else if (Has(v, "TL07", "TL08", "TL06")) { m.Name = Norm(v); m.Gbw = 3e6; m.SlewRate = 1.3e7; m.HeadHigh = 1.5; m.HeadLow = 1.5; m.Iq = 0.0014; m.MaxSupply = 36; m.MinSupply = 7; }
            else if (Has(v, "NE5532", "NE5534", "OPA2134")) { m.Name = Norm(v); m.Gbw = 1e7; m.SlewRate = 9e6; m.HeadHigh = 1.5; m.HeadLow = 1.5; m.Iq = 0.004; m.MaxSupply = 44; m.MinSupply = 6; }
            else if (Has(v, "MCP600", "MCP601", "MCP602", "LMV358", "OPA2340", "AD8605", "TLV")) { m.Name = Norm(v); m.Gbw = 1e6; m.SlewRate = 6e5; m.HeadHigh = 0.02; m.HeadLow = 0.02; m.Iq = 0.0001; m.MaxSupply = 6; m.MinSupply = 1.8; }
            else if (Has(v, "LM741", "UA741", "К140УД7")) { m.Name = "741"; m.Gbw = 1e6; m.SlewRate = 5e5; m.HeadHigh = 2; m.HeadLow = 2; m.Iq = 0.0017; m.MaxSupply = 36; m.MinSupply = 10; }
            else { m.Name = Has(v, "LM358") ? "LM358" : "ОУ типовой (LM358)"; m.Gbw = 1e6; m.SlewRate = 4e5; m.HeadHigh = 1.5; m.HeadLow = 0.02; m.Iq = 0.00035; m.MaxSupply = 32; m.MinSupply = 3; }
            return m;
        }

        public static void Regulator(string value, LinearRegulator r)
        {
            string v = Norm(value);
            // Every field is reset first, so values from an earlier call on the same regulator
            // object never carry over. Later rules only overwrite what they change.
            r.Vset = 5; r.Dropout = 2; r.Iq = 5e-3; r.MaxVin = 35; r.MaxCurrent = 1; r.MaxPower = 1.5; r.Sign = +1;
            int at78 = v.IndexOf("78", StringComparison.Ordinal);
            int at79 = v.IndexOf("79", StringComparison.Ordinal);
            // Checked before the 78/79 rules. This means a marking that contains 78 or 79 as well
            // as one of these names still gets the low-dropout values.
            if (v.Contains("1117") || v.Contains("LM1117")) { r.Dropout = 1.1; r.MaxVin = 15; r.MaxCurrent = 0.8; r.Iq = 5e-3; r.Vset = 3.3; }
            else if (v.Contains("MCP1700") || v.Contains("HT73") || v.Contains("XC6206") || v.Contains("LP2950")) { r.Dropout = 0.2; r.MaxVin = v.Contains("HT73") ? 24 : 6; r.MaxCurrent = 0.25; r.Iq = 5e-6; r.Vset = 3.3; r.MaxPower = 0.5; }
            else if (at79 >= 0 && (at78 < 0 || at79 < at78))
            {
                // 79xx: отрицательный выход.
                r.Sign = -1;
                // Chosen only when 79 comes before any 78 in the text. The two digits after it,
                // one character later for the L and M variants, set the voltage, so "7912" and
                // "79L12" give 12 with a negative sign.
                if (TwoDigits(v, at79 + (v.Contains("79L") || v.Contains("79M") ? 3 : 2), out double vv)) r.Vset = vv;
            }
            else if (at78 >= 0)
            {
                bool l = v.Contains("78L");
                // For the L and M variants, the digits start one character later. "78L05" reads
                // "05" for 5 V and also gets the smaller current and power limits, while "7809"
                // reads "09" for 9 V.
                if (TwoDigits(v, at78 + (l || v.Contains("78M") ? 3 : 2), out double vv)) r.Vset = vv;
                if (l) { r.MaxCurrent = 0.1; r.MaxPower = 0.6; r.Iq = 3e-3; }
            }
            double given = SimValue.ParseUnit(value, "V", 0);
            // A voltage written with its unit overrides any voltage read from the part number.
            if (given > 0) r.Vset = given; // напряжение записано прямо на элементе (ИП1-12 В)
            // напряжение записано после последнего минуса (ИП2-12)
            string raw = value ?? "";
            int dashAt = raw.LastIndexOf('-');
            // Runs last, so a number after the final dash overrides all earlier rules, but only if
            // it lies between 0.8 and 40. The raw value is used because Norm removes dashes. A
            // null value becomes empty, so the index is -1 and Substring is never reached.
            if (dashAt > 0 && SimValue.TryParse(value.Substring(dashAt + 1), out double pv) && pv > 0.8 && pv < 40) r.Vset = pv; // -12 В после имени
        }

        /// <summary>Две цифры в строке под позицией at, двузначное число, от 2 до 24.</summary>
        static bool TwoDigits(string s, int at, out double v)
        {
            v = 0;
            // Fails without reading anything if fewer than two characters remain at the given
            // position.
            if (at + 2 > s.Length || !int.TryParse(s.Substring(at, 2), out int k)) return false;
            // Only whole values from 2 to 24 are accepted. A failed result leaves the caller's
            // default voltage unchanged.
            if (k < 2 || k > 24) return false;
            v = k;
            return true;
        }

        /// <summary>555-я серии CMOS (7555, TLC555, LMC555): токи управляющих входов ничтожны.</summary>
        public static bool IsCmos555(string value) => Has(value, "7555", "TLC555", "LMC555", "ICM7555", "TS555");
    }
}
