/*
 * Gives schematic edits undo and redo through IEditCommand objects, each of which can apply and
 * reverse one change. UndoStack runs or records commands against one EditContext and keeps
 * separate undo and redo lists. It raises Changed after each change. BeginGroup and EndGroup
 * collect several commands into a CompositeCommand that is undone as one step. The primitive
 * commands copy their inputs at construction, alter Sheet items, and then notify the sheet through
 * Changed, Touch or ChangedAll.
 */
using System.Collections.Generic;
using System.Windows;

namespace SchemeEditor.Model
{
    /// <summary>
    /// Контекст исполнения команд: документ и библиотека символов.
    /// </summary>
    public sealed class EditContext
    {
        /// <summary>
        /// Passed to every Do and Undo. Library is forwarded to Sheet.Add, Insert, Changed and
        /// ChangedAll, and both fields are public and can be reassigned.
        /// </summary>
        public SchematicDocument Document;
        public ISymbolSource Library;

        public EditContext(SchematicDocument doc, ISymbolSource lib)
        {
            Document = doc;
            Library = lib;
        }
    }

    /// <summary>
    /// Стек отмены/повтора.
    /// </summary>
    public sealed class UndoStack
    {
        public event System.EventHandler Changed;

        private readonly List<IEditCommand> _undo = new List<IEditCommand>();
        private readonly List<IEditCommand> _redo = new List<IEditCommand>();
        private readonly EditContext _ctx;
        /// <summary>
        /// Maximum number of undo entries. Push drops the oldest once the count exceeds it; Redo
        /// appends without this check.
        /// </summary>
        public int Limit = 500;

        public UndoStack(EditContext ctx) { _ctx = ctx; }

        public bool CanUndo { get { return _undo.Count > 0; } }
        public bool CanRedo { get { return _redo.Count > 0; } }
        public string UndoTitle { get { return _undo.Count > 0 ? _undo[_undo.Count - 1].Title : ""; } }
        public string RedoTitle { get { return _redo.Count > 0 ? _redo[_redo.Count - 1].Title : ""; } }

        /// <summary>
        /// Drops both histories and notifies listeners. No command is undone.
        /// </summary>
        public void Clear() { _undo.Clear(); _redo.Clear(); Raise(); }

        /// <summary>
        /// The open group and its nesting depth: only the outermost BeginGroup creates the
        /// composite, and only the matching EndGroup pushes it.
        /// </summary>
        private CompositeCommand _group;
        private int _groupDepth;

        /// <summary>
        /// Начать группу: последующие Run/PushApplied склеиваются в
        /// одну запись (например, одно движение тянет провода).
        /// </summary>
        public void BeginGroup(string title)
        {
            // Post-increment: the composite is created only when depth was 0, so nested groups
            // join the outer one and keep its title.
            if (_groupDepth++ == 0)
                _group = new CompositeCommand(title);
        }

        public void EndGroup()
        {
            // An unmatched EndGroup is ignored, so depth never goes negative.
            if (_groupDepth == 0) return;
            if (--_groupDepth > 0) return;
            var g = _group;
            _group = null;
            // An empty group is dropped, so a gesture that changed nothing adds no undo entry and
            // leaves the redo list intact.
            if (g != null && g.Count > 0)
                Push(g);
        }

        /// <summary>Выполнить команду и положить в стек.</summary>
        public void Run(IEditCommand cmd)
        {
            // Do runs before recording, so if it throws nothing is recorded. Inside a group the
            // command is only collected and reaches the undo list when the outermost group ends.
            cmd.Do(_ctx);
            if (_group != null) _group.Add(cmd);
            else Push(cmd);
        }

        /// <summary>
        /// Положить уже выполненную команду (например, серию применений
        /// перемещения за время жеста).
        /// </summary>
        public void PushApplied(IEditCommand cmd)
        {
            // There is no Do call here, because the change must already be applied.
            if (_group != null) _group.Add(cmd);
            else Push(cmd);
        }

        private void Push(IEditCommand cmd)
        {
            // Example: with Limit 500, the 501st push removes _undo[0], so the oldest edit can no
            // longer be undone.
            _undo.Add(cmd);
            if (_undo.Count > Limit) _undo.RemoveAt(0);
            // Any new edit clears the redo history, because redo entries assume the state that
            // existed before this edit.
            _redo.Clear();
            Raise();
        }

        public void Undo()
        {
            if (_undo.Count == 0) return;
            var cmd = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            cmd.Undo(_ctx);
            // The reversed command moves to the redo list. After n undos, Redo replays the same n
            // commands in the opposite order.
            _redo.Add(cmd);
            Raise();
        }

        public void Redo()
        {
            if (_redo.Count == 0) return;
            var cmd = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            // Redo re-runs Do and appends directly instead of calling Push. The remaining redo
            // entries therefore survive, and Limit is not applied.
            cmd.Do(_ctx);
            _undo.Add(cmd);
            Raise();
        }

        private void Raise()
        {
            if (Changed != null) Changed(this, System.EventArgs.Empty);
        }
    }

    /// <summary>
    /// Группа команд (например, перемещение объекта тянет провода).
    /// </summary>
    public sealed class CompositeCommand : IEditCommand
    {
        private readonly string _title;
        private readonly List<IEditCommand> _list = new List<IEditCommand>();

        public CompositeCommand(string title) { _title = title; }

        public string Title { get { return _title; } }
        public int Count { get { return _list.Count; } }

        /// <summary>Добавить команду в группу (выполняется при Do).</summary>
        public void Add(IEditCommand c) { _list.Add(c); }

        /// <summary>
        /// Do replays children in insertion order, and Undo walks them backwards so each child sees
        /// the state its own Do left. For A then B, undo runs B.Undo and then A.Undo.
        /// </summary>
        public void Do(EditContext ctx) { for (int i = 0; i < _list.Count; i++) _list[i].Do(ctx); }
        public void Undo(EditContext ctx) { for (int i = _list.Count - 1; i >= 0; i--) _list[i].Undo(ctx); }
    }

    // --- примитивные команды ---

    public sealed class AddItemsCommand : IEditCommand
    {
        private readonly Sheet _sheet;
        private readonly List<SchematicItem> _items;
        private readonly string _title;

        public AddItemsCommand(Sheet sheet, IEnumerable<SchematicItem> items, string title)
        {
            _sheet = sheet;
            // The items are copied, so later changes to the caller's sequence do not affect Do or
            // Undo.
            _items = new List<SchematicItem>(items);
            _title = title;
        }

        public AddItemsCommand(Sheet sheet, SchematicItem item, string title)
            : this(sheet, new[] { item }, title) { }

        public string Title { get { return _title; } }
        public void Do(EditContext ctx)
        {
            foreach (var item in _items)
                _sheet.Add(item, ctx.Library);
        }
        public void Undo(EditContext ctx)
        {
            foreach (var item in _items)
                _sheet.Remove(item);
        }
    }

    public sealed class RemoveItemsCommand : IEditCommand
    {
        private readonly Sheet _sheet;
        private readonly List<SchematicItem> _items;
        /// <summary>
        /// Holds the index of each item in Sheet.Items at the moment it was removed. It is refilled
        /// on every Do, so Redo records fresh positions.
        /// </summary>
        private readonly List<int> _positions = new List<int>();

        public RemoveItemsCommand(Sheet sheet, IEnumerable<SchematicItem> items)
        {
            _sheet = sheet;
            _items = new List<SchematicItem>(items);
        }

        public string Title { get { return "удаление"; } }
        public void Do(EditContext ctx)
        {
            _positions.Clear();
            foreach (var item in _items)
            {
                // Each index is taken after the earlier items are already gone, which is why Undo
                // reinserts in reverse order.
                _positions.Add(_sheet.Items.IndexOf(item));
                _sheet.Remove(item);
            }
        }
        public void Undo(EditContext ctx)
        {
            // возвращаем на прежние места, чтобы порядок отрисовки и
            // номера узлов (по обходу Items) остались прежними
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                // Example: removing B and D from A,B,C,D records 1 and then 2. Undo inserts D at
                // 2, giving A,C,D, then B at 1, giving A,B,C,D. A missing position is passed as
                // -1.
                int pos = i < _positions.Count ? _positions[i] : -1;
                _sheet.Insert(pos, _items[i], ctx.Library);
            }
        }
    }

    public sealed class MoveItemsCommand : IEditCommand
    {
        private readonly Sheet _sheet;
        private readonly List<SchematicItem> _items;
        /// <summary>
        /// Not readonly, because Accumulate can grow it after the command has been applied.
        /// </summary>
        private Vector _delta;

        public MoveItemsCommand(Sheet sheet, IEnumerable<SchematicItem> items, Vector delta)
        {
            _sheet = sheet;
            _items = new List<SchematicItem>(items);
            _delta = delta;
        }

        public string Title { get { return "перемещение"; } }

        /// <summary>
        /// Досдвинуть уже выполненную команду: только накапливает
        /// смещение, объекты при этом не двигаются и Changed не вызывается.
        /// </summary>
        public void Accumulate(Vector more)
        {
            // Undo and Redo use the total. For example, a delta of (10,0) accumulated with (5,0)
            // is undone by a move of (-15,0).
            _delta += more;
        }

        public void Do(EditContext ctx)
        {
            foreach (var item in _items)
            {
                item.Move(_delta);
                _sheet.Changed(item, ctx.Library);
            }
        }
        public void Undo(EditContext ctx)
        {
            var back = -_delta;
            foreach (var item in _items)
            {
                item.Move(back);
                _sheet.Changed(item, ctx.Library);
            }
        }
    }

    /// <summary>Изменение свойства через сеттер.</summary>
    public sealed class PropertyCommand<T> : IEditCommand
    {
        private readonly Sheet _sheet;
        private readonly SchematicItem _item;
        /// <summary>
        /// Writes a value into its target. Both values are captured up front, so Do and Undo never
        /// read the current value.
        /// </summary>
        private readonly System.Action<T> _set;
        private readonly T _newValue;
        private readonly T _oldValue;
        private readonly string _title;

        public PropertyCommand(Sheet sheet, SchematicItem item, string title,
                               T oldValue, T newValue, System.Action<T> set)
        {
            _sheet = sheet;
            _item = item;
            _title = title;
            _oldValue = oldValue;
            _newValue = newValue;
            _set = set;
        }

        public string Title { get { return _title; } }
        public void Do(EditContext ctx)
        {
            _set(_newValue);
            // With an item, the sheet is told that item changed; with only a sheet, the sheet is
            // touched; with neither, only the setter runs.
            if (_sheet != null && _item != null) _sheet.Changed(_item, ctx.Library);
            else if (_sheet != null) _sheet.Touch(); // например, Title листа
        }
        public void Undo(EditContext ctx)
        {
            _set(_oldValue);
            if (_sheet != null && _item != null) _sheet.Changed(_item, ctx.Library);
            else if (_sheet != null) _sheet.Touch();
        }
    }

    /// <summary>Команда с произвольным действием и обратным к нему.</summary>
    public sealed class ActionCommand : IEditCommand
    {
        private readonly System.Action _do;
        private readonly System.Action _undo;
        private readonly string _title;
        public ActionCommand(string title, System.Action doIt, System.Action undoIt)
        { _title = title; _do = doIt; _undo = undoIt; }
        public string Title { get { return _title; } }
        /// <summary>
        /// The context is not passed on; the delegates see only what they captured.
        /// </summary>
        public void Do(EditContext ctx) { _do(); }
        public void Undo(EditContext ctx) { _undo(); }
    }

    /// <summary>
    /// Замена всего содержимого листа с возможностью отмены.
    /// </summary>
    public sealed class ReplaceSheetCommand : IEditCommand
    {
        private readonly Sheet _sheet;
        private readonly List<SchematicItem> _after;
        /// <summary>
        /// A new snapshot is taken on every Do, so after undo and redo it holds the items present
        /// just before the latest Do.
        /// </summary>
        private List<SchematicItem> _before;
        private readonly string _title;

        public ReplaceSheetCommand(Sheet sheet, IEnumerable<SchematicItem> after, string title)
        {
            _sheet = sheet;
            _after = new List<SchematicItem>(after);
            _title = title;
        }

        public string Title { get { return _title; } }
        public void Do(EditContext ctx)
        {
            _before = new List<SchematicItem>(_sheet.Items);
            // Items is edited directly instead of through Sheet.Add and Remove, so ChangedAll is
            // called afterwards once for the whole list.
            _sheet.Items.Clear();
            // The _after list itself is never modified, so every Redo restores the same item
            // objects.
            _sheet.Items.AddRange(_after);
            _sheet.ChangedAll(ctx.Library);
        }
        public void Undo(EditContext ctx)
        {
            _sheet.Items.Clear();
            _sheet.Items.AddRange(_before);
            _sheet.ChangedAll(ctx.Library);
        }
    }
}
