/*
 * Chooses the text to show as a symbol's designator and explains what its letter prefix means.
 * Code scores the symbol's text items by size and weight, skipping anything that matches a pin
 * label or is too short, too long or too small. It returns nothing when the winner overlaps the
 * symbol's name. Word looks a prefix up in a fixed, case-insensitive table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchemeEditor.Svg;

namespace SchemeEditor.View
{
    /// <summary>
    /// Позиционные обозначения: заметная надпись символа и расшифровка
    /// буквенного префикса по таблице ниже.
    /// </summary>
    public static class Designators
    {
        /// <summary>
        /// Самая крупная или жирная надпись символа (до 16 знаков, не меньше двух
        /// букв или цифр), не совпадающая с выводами и не входящая в имя символа;
        /// пустая строка, если такой нет.
        /// </summary>
        public static string Code(SvgSymbol s)
        {
            if (s == null) return "";
            // Holds both pin names and pin numbers, trimmed and compared ignoring case, so labels
            // such as a pin name or a bare "1" are never chosen.
            var pins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in s.Pins)
            {
                pins.Add((p.Name ?? "").Trim());
                pins.Add((p.Number ?? "").Trim());
            }
            string best = null;
            double bestScore = -1;
            foreach (var t in s.Texts)
            {
                var text = (t.Text ?? "").Trim();
                if (text.Length == 0 || text.Length > 16 || pins.Contains(text)) continue;
                var letters = 0;
                foreach (var ch in text) if (char.IsLetterOrDigit(ch)) letters++;
                // At least two letters or digits are needed: "R" or "+" is rejected, while "R1"
                // passes.
                if (letters < 2) continue;
                // Regular text below size 12 is skipped; bold text of any size stays in the
                // running.
                if (!t.Bold && t.FontSize < 12) continue;
                // Bold adds 100, so a bold size-10 text (110) beats regular size-14 text (14).
                // Because the comparison is strict, the first of two equal scores wins.
                var score = t.FontSize + (t.Bold ? 100 : 0);
                if (score > bestScore) { best = text; bestScore = score; }
            }
            if (best == null) return "";
            var name = s.Name ?? "";
            // The match is checked both ways, ignoring case. A name "LM358 opamp" with winner
            // "LM358" gives "", and so does a winner that contains the whole name.
            if (name.IndexOf(best, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                (name.Length > 0 && best.IndexOf(name, StringComparison.CurrentCultureIgnoreCase) >= 0))
                return "";
            return best;
        }

        public static string Word(string prefix, string name) { return Word(prefix); }

        /// <summary>
        /// A null, empty or unknown prefix returns "". Surrounding spaces are trimmed and case is
        /// ignored, so "  led" finds the light-emitting-diode entry.
        /// </summary>
        public static string Word(string prefix)
        {
            string word;
            if (string.IsNullOrEmpty(prefix) ||
                !Words.TryGetValue((prefix ?? "").Trim(), out word))
                return "";
            return word;
        }

        /// <summary>
        /// Keys are whole prefixes and must match exactly: "R" is found, but "R12" is not.
        /// </summary>
        static readonly Dictionary<string, string> Words =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"A","модуль, плата"},{"AE","антенна"},{"BT","батарейка, аккумулятор"},
            {"BZ","зуммер, пищалка"},{"C","конденсатор"},{"CB","автоматический выключатель"},
            {"D","диод"},{"DL","линия задержки"},{"DS","индикатор, дисплей, лампа"},
            {"E","прочее: электрод, экран, разрядник"},{"F","предохранитель"},
            {"FL","фильтр"},{"G","генератор"},{"HR","нагреватель"},{"I","источник тока"},
            {"J","разъём, клеммник"},{"JP","перемычка (джампер)"},{"K","реле"},
            {"L","катушка, дроссель"},{"LED","светодиод"},{"LS","динамик, наушники"},
            {"M","мотор"},{"MK","микрофон"},{"MTR","измерительный прибор"},
            {"PS","блок питания"},{"Q","транзистор, тиристор"},{"R","резистор"},
            {"RN","набор резисторов"},{"RV","варистор, потенциометр"},
            {"SC","солнечная батарея"},{"SW","кнопка, выключатель"},
            {"T","трансформатор"},{"TH","термистор"},{"TP","контрольная точка"},
            {"U","микросхема, датчик"},{"V","источник напряжения"},
            {"W","кабель, линия"},{"Y","кварцевый резонатор"},
            {"GND","знак земли"},{"VCC","знак питания"},{"VEE","знак минуса питания"}
        };
    }
}
