/*
 * Lists the editing tools, from selection and wiring to labels, ports, text, part placement and
 * sheet blocks.
 */
namespace SchemeEditor.View
{
    /// <summary>Инструмент правки схемы.</summary>
    public enum EditTool
    {
        Select, Wire, Bus, BusEntry, Junction, NoConnect,
        Label, GlobalLabel, Port, Text, Place, SheetBlock
    }
}
