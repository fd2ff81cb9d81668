/*
 * Shared model enumerations for check levels, label scope, pin types and wire kinds, plus a symbol
 * lookup by id. The short-circuit check relies on PinType.PowerOut, ErcLevel.Error and
 * ISymbolSource.
 */
using System.Windows;

namespace SchemeEditor.Model
{
    /// <summary>Уровень замечания проверки схемы.</summary>
    public enum ErcLevel { Error, Warning, Info }

    /// <summary>Область видимости метки цепи.</summary>
    public enum LabelScope { Local, Global, Port }

    /// <summary>Электрический тип вывода.</summary>
    public enum PinType
    {
        Passive, Input, Output, Bidir, Tristate, OpenCollector,
        PowerIn, PowerOut, Unspecified, NotConnected
    }

    /// <summary>Способ соединения: обычный провод и шина.</summary>
    public enum WireKind { Wire, Bus }

    /// <summary>Источник условных графических обозначений по идентификатору.</summary>
    public interface ISymbolSource
    {
        SchemeEditor.Svg.SvgSymbol Get(string id);
    }
}
