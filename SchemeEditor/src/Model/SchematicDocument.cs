/*
 * Sheet keeps its items together with a spatial index that is built lazily and a revision counter.
 * Its mutation methods bump the revision and update the index only while it is valid.
 * SchematicDocument owns the sheets, the net classes and the allocation of item ids. It also
 * decides which sheets are top level and which net class a net name falls into.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using SchemeEditor.Svg;

namespace SchemeEditor.Model
{
    /// <summary>
    /// Лист схемы.
    /// </summary>
    public sealed class Sheet
    {
        public int Id = 1;
        public string Name = "Лист 1";
        public double Width = 1123;   // A4, ландшафт
        public double Height = 794;
        public bool ShowFrame = true;
        public readonly List<SchematicItem> Items = new List<SchematicItem>();

        private readonly SpatialIndex _index = new SpatialIndex();
        /// <summary>
        /// While false, mutations skip the index and the next Index call rebuilds it from all
        /// items.
        /// </summary>
        private bool _indexValid;
        private int _revision = 1;

        /// <summary>Номер правки листа; растёт при каждом изменении.</summary>
        public int Revision { get { return _revision; } }
        public void Touch() { _revision++; }

        /// <summary>
        /// Пространственный индекс предметов листа по их габаритам.
        /// Строится целиком при первом обращении после сброса, дальше его
        /// поддерживают <see cref="Add"/>, <see cref="Insert"/>, <see cref="Remove"/> и <see cref="Changed"/>.
        /// </summary>
        public SpatialIndex Index(ISymbolSource lib)
        {
            if (!_indexValid)
            {
                _index.Rebuild(Items, lib);
                _indexValid = true;
            }
            return _index;
        }

        public void InvalidateIndex() { _indexValid = false; }

        public void Add(SchematicItem it, ISymbolSource lib)
        {
            Items.Add(it);
            // When the index is not built yet, the item is picked up by the next rebuild instead.
            if (_indexValid) _index.Insert(it, ItemBounds.Of(it, lib));
            _revision++;
        }

        public void Insert(int position, SchematicItem it, ISymbolSource lib)
        {
            // An out-of-range position appends at the end.
            if (position < 0 || position > Items.Count) position = Items.Count;
            Items.Insert(position, it);
            if (_indexValid) _index.Insert(it, ItemBounds.Of(it, lib));
            _revision++;
        }

        public bool Remove(SchematicItem it)
        {
            bool removed = Items.Remove(it);
            if (removed)
            {
                if (_indexValid) _index.Remove(it);
                _revision++;
            }
            return removed;
        }

        /// <summary>
        /// Предмет тронули (передвинули, изменили поворот, текст, толщину); геометрия пересчитана следом.
        /// </summary>
        public void Changed(SchematicItem it, ISymbolSource lib)
        {
            // Only items already in the index have their bounds updated.
            if (_indexValid && _index.Contains(it)) _index.Update(it, ItemBounds.Of(it, lib));
            _revision++;
        }

        /// <summary>Подряд, скорее всего, меняли многое — перестроение по запросу устроит больше, чем поштучно.</summary>
        public void ChangedAll(ISymbolSource lib)
        {
            // Instead of updating each item, the index is invalidated and rebuilt on the next
            // request.
            _indexValid = false;
            _revision++;
        }

        /// <summary>Габарит содержимого листа в координатах листа; пустой <see cref="Rect.IsEmpty"/>, если лист пуст.</summary>
        public Rect ContentBounds(ISymbolSource lib)
        {
            Rect b = Rect.Empty;
            foreach (var it in Items)
            {
                Rect r = ItemBounds.Of(it, lib);
                // Items with empty bounds are skipped, so a sheet whose items all have empty
                // bounds also returns Rect.Empty.
                if (!r.IsEmpty) b = b.IsEmpty ? r : Rect.Union(b, r);
            }
            return b;
        }
    }

    public sealed class SchematicDocument
    {
        public string FilePath;              // где файл сохранён; null — ещё не сохранялся
        public string Title = "Схема электрическая принципиальная";
        public string Author = "";
        public string Company = "";
        public string Revision = "1";
        public string Date = DateTime.Now.ToString("yyyy-MM-dd");
        public double Grid = 10;
        public bool AutoNetColors;

        public readonly List<Sheet> Sheets = new List<Sheet>();
        public int RootSheetId = 1;

        public readonly List<NetClass> NetClasses = new List<NetClass>();

        /// <summary>
        /// «Только просмотр»: ни один объект на листе не щёлкается, не перетаскивается и не изменяется.
        /// </summary>
        public bool LockAll;

        public SchematicDocument()
        {
            // The default sheet has Id 1, which matches the default RootSheetId.
            Sheets.Add(new Sheet());
        }

        public Sheet RootSheet
        {
            get
            {
                // When RootSheetId matches no sheet, the first sheet is used; the result is null
                // only when there are no sheets.
                var s = SheetById(RootSheetId);
                if (s == null && Sheets.Count > 0) s = Sheets[0];
                return s;
            }
        }

        public Sheet SheetById(int id)
        {
            foreach (var s in Sheets) if (s.Id == id) return s;
            return null;
        }

        /// <summary>Следующий номер листа — на единицу больше наибольшего из имеющихся.</summary>
        public int NextSheetId()
        {
            int max = 0;
            // E.g. sheet Ids 1, 2 and 5 give 6.
            foreach (var s in Sheets) if (s.Id > max) max = s.Id;
            return max + 1;
        }

        private int _nextId = 1;

        /// <summary>
        /// Свободный номер для нового объекта на листе; он больше всех номеров,
        /// уже занятых объектами на листах документа.
        /// </summary>
        public int NextId()
        {
            // The scan moves past any item id at or above the candidate, so the result exceeds
            // every existing id; e.g. with _nextId 1 and items 3 and 7 it returns 8 and sets
            // _nextId to 9, so the next call differs even before the item is added.
            int id = _nextId;
            foreach (var s in Sheets)
                foreach (var it in s.Items)
                    if (it.Id >= id) id = it.Id + 1;
            _nextId = id + 1;
            return id;
        }

        public NetClass ClassOf(string netName)
        {
            // The first matching class in list order wins; otherwise the first class is the
            // default, and null is returned only when there are no classes.
            foreach (var c in NetClasses)
                if (c.Matches(netName)) return c;
            return NetClasses.Count > 0 ? NetClasses[0] : null;
        }

        /// <summary>Листы верхнего уровня — на них никто не вставлен через блок.</summary>
        public List<Sheet> TopLevelSheets()
        {
            var used = new System.Collections.Generic.HashSet<int>();
            foreach (var s in Sheets)
                foreach (var it in s.Items)
                {
                    var sym = it as SheetSymbolItem;
                    if (sym != null) used.Add(sym.SheetId);
                }
            var top = new List<Sheet>();
            foreach (var s in Sheets) if (!used.Contains(s.Id)) top.Add(s);
            // If every sheet is placed by some block, the first sheet is still returned so that
            // flattening has a root.
            if (top.Count == 0 && Sheets.Count > 0) top.Add(Sheets[0]);
            return top;
        }
    }
}
