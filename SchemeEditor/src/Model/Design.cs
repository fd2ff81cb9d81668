/*
 * Holds the result of resolving a document into a sheet hierarchy. Sheet instances form a tree
 * through Parent and Children, and the same sheet can appear under several symbols. Pins and
 * components are tied to their instance, so a reused sheet yields separate entries. Nets spanning
 * the design collect those pins, and the instances where each net appears.
 */
using System;
using System.Collections.Generic;

namespace SchemeEditor.Model
{
    /// <summary>Экземпляр листа в иерархии дизайна. Один документ открывается под каждым
    /// листовым символом, на котором он размещён.</summary>
    public sealed class SheetInstance
    {
        public Sheet Sheet;
        /// <summary>
        /// A null Parent marks the root, together with a null Symbol.
        /// </summary>
        public SheetInstance Parent;           // null — корневой лист
        public SheetSymbolItem Symbol;         // символ на родительском листе (null — корень)
        /// <summary>Порядковый номер экземпляра листа.</summary>
        public int Index;
        public readonly List<SheetInstance> Children = new List<SheetInstance>();

        /// <summary>Для UI: имя листа для корня; «путь (имя листа)» для дочернего.</summary>
        public string Display => Path == "/" ? Sheet.Name : Path + " (" + Sheet.Name + ")";
        /// <summary>
        /// "/" is the root path, and Display tests it to choose between the plain sheet name and
        /// the path form.
        /// </summary>
        public string Path = "/";
    }

    /// <summary>Пин компонента в составе дизайна — привязан к своему экземпляру листа,
    /// поэтому у одного компонента на повторно используемом листе их несколько.</summary>
    public sealed class DesignPin
    {
        public SheetInstance Instance;
        public ComponentItem Component;
        public global::SchemeEditor.Svg.SymbolPin Pin;
        public PinType Type;

        /// <summary>
        /// Number and Name both read an empty string when no symbol pin is attached.
        /// </summary>
        public string Number => Pin != null ? Pin.Number : "";
        public string Name => Pin != null ? Pin.Name : "";
        public string Designator = "";         // "U1.7"
    }

    /// <summary>Компонент в составе дизайна с его секциями на листах иерархии.</summary>
    public sealed class DesignComponent
    {
        public SheetInstance Instance;
        public readonly List<ComponentItem> Units = new List<ComponentItem>();
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>();
        public string Designator = "";
        public string Value = "";
        public string SymbolId = "";
        public bool ExcludeFromBom;
        /// <summary>
        /// Defaults to one unit; Units holds the parts actually placed.
        /// </summary>
        public int DeclaredUnits = 1;
    }

    /// <summary>Сквозная цепь дизайна: совпадение имён через границы листов — связь
    /// идёт по имени, а не по проводу.</summary>
    public sealed class DesignNet
    {
        public string Name = "";
        /// <summary>Доп. имена той же цепи (алиасы), как они встретились в других листах.</summary>
        public readonly List<string> Aliases = new List<string>();
        public readonly List<DesignPin> Pins = new List<DesignPin>();
        /// <summary>
        /// These are the instances where the net appears, not a path through the hierarchy.
        /// </summary>
        public readonly List<SheetInstance> Sheets = new List<SheetInstance>();   // где цепь видна
        public bool IsBus;
        public string BusName = "";
        public bool HasNoConnect;
        public string NetClass = "";
    }

    /// <summary>Иерархический дизайн: документ и все листы под его листовыми символами с
    /// установленными связями между листами.</summary>
    public sealed class Design
    {
        public SchematicDocument Document;
        public readonly List<SheetInstance> Instances = new List<SheetInstance>();
        public readonly List<DesignNet> Nets = new List<DesignNet>();
        public readonly List<DesignComponent> Components = new List<DesignComponent>();
        public readonly List<string> Problems = new List<string>();
        /// <summary>
        /// Nets visible within each sheet instance, keyed by that instance.
        /// </summary>
        public readonly Dictionary<SheetInstance, List<DesignNet>> LocalNets = new Dictionary<SheetInstance, List<DesignNet>>();

        /// <summary>
        /// Linear search using the current culture while ignoring case. Only the main Name is
        /// compared, so an alias never matches, and it returns null when no net matches.
        /// </summary>
        public DesignNet NetByName(string name)
        {
            foreach (DesignNet net in Nets)
            {
                if (string.Equals(net.Name, name, StringComparison.CurrentCultureIgnoreCase)) return net;
            }
            return null;
        }
    }
}
