/*
 * Holds one electrical rule check finding: its severity, rule, message and optional sheet,
 * position and item. ToString turns it into a one-line display text.
 */
using System.Globalization;
using System.Windows;

namespace SchemeEditor.Model
{
    /// <summary>
    /// Замечание ERC (проверки электрических правил схемы).
    /// </summary>
    public sealed class ErcIssue
    {
        public ErcLevel Level = ErcLevel.Warning;
        public string Rule = "";
        public string Message = "";
        public Sheet Sheet;
        public Point Position;
        public SchematicItem Item;
        public bool Short;
        public override string ToString()
        {
            string lv = Level == ErcLevel.Error ? "ОШИБКА" : Level == ErcLevel.Warning ? "предупреждение" : "к сведению";
            // The location suffix appears only when Sheet is set, with coordinates rounded to
            // whole numbers in the current culture.
            string loc = Sheet != null ? string.Format(CultureInfo.CurrentCulture, " [{0} {1:0},{2:0}]", Sheet.Name, Position.X, Position.Y) : "";
            return lv + ": " + Message + loc;
        }
    }
}
