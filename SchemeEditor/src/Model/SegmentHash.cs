/*
 * Buckets wire segments into square grid cells so that searches for nearby wires look at only a
 * few segments. AddWire splits a wire's polyline into segments, stores each with the caller's wire
 * index, and lists it in every cell its slightly padded bounding box touches. QueryWires gathers
 * segments from the cells around a point and keeps the wires whose exact distance is within
 * tolerance. OnInterior builds on it to tell a hit along a wire from a hit at one of its points.
 */
using System;
using System.Collections.Generic;

namespace SchemeEditor.Model
{
    /// <summary>
    /// Пространственный хэш отрезков проводов по клеткам 64 единицы:
    /// ускоряет поиск проводов рядом с точкой. Точная проверка
    /// расстояния делается по отрезкам из найденных клеток.
    /// </summary>
    internal sealed class SegmentHash
    {
        /// <summary>
        /// Cell size in drawing units. A larger value means fewer cells per segment but more
        /// candidates per query.
        /// </summary>
        private const double Cell = 64.0;
        private struct Seg
        {
            public int Wire;
            public System.Windows.Point A;
            public System.Windows.Point B;
        }
        private readonly List<Seg> _segs = new List<Seg>();
        /// <summary>
        /// Maps a cell key to indices into _segs. A segment that spans several cells is listed in
        /// each of them.
        /// </summary>
        private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();
        /// <summary>
        /// Maps a WireItem to the index given in AddWire, so query results can be matched back to
        /// wires.
        /// </summary>
        private readonly Dictionary<WireItem, int> _wireIndex = new Dictionary<WireItem, int>();

        public int WireIndexOf(WireItem w)
        {
            int k;
            return _wireIndex.TryGetValue(w, out k) ? k : -1;
        }

        public void AddWire(WireItem w, int wireIndex)
        {
            _wireIndex[w] = wireIndex;
            // A wire with fewer than two points adds no segments, though its index is still
            // recorded.
            for (int i = 0; i + 1 < w.Points.Count; i++)
            {
                var s = new Seg { Wire = wireIndex, A = w.Points[i], B = w.Points[i + 1] };
                int idx = _segs.Count;
                _segs.Add(s);
                // A Rect built from two points is normalised, so A and B may come in either order.
                var br = new System.Windows.Rect(s.A, s.B);
                // The box is widened by 2 on every side. A segment from (10,10) to (130,10) covers
                // x 8 to 132 and y 8 to 12, so it goes into cells (0,0), (1,0) and (2,0).
                int x0 = (int)Math.Floor((br.X - 2) / Cell), x1 = (int)Math.Floor((br.Right + 2) / Cell);
                int y0 = (int)Math.Floor((br.Y - 2) / Cell), y1 = (int)Math.Floor((br.Bottom + 2) / Cell);
                for (int cx = x0; cx <= x1; cx++)
                    for (int cy = y0; cy <= y1; cy++)
                    {
                        // cx fills the high 32 bits and cy the low 32. Casting cy to uint stops a
                        // negative cy such as -1 from sign-extending into cx's bits.
                        long key = ((long)cx << 32) ^ (uint)cy;
                        List<int> l;
                        if (!_cells.TryGetValue(key, out l)) { l = new List<int>(4); _cells[key] = l; }
                        l.Add(idx);
                    }
            }
        }

        /// <summary>Индексы проводов, у которых хотя бы один отрезок не дальше eps от точки.</summary>
        public List<int> QueryWires(System.Windows.Point p, double eps)
        {
            var result = new List<int>();
            // The scanned cells cover the square p ± eps, so any segment within eps lies in at
            // least one of them. An eps of 0 scans only the cell holding p.
            int x0 = (int)Math.Floor((p.X - eps) / Cell), x1 = (int)Math.Floor((p.X + eps) / Cell);
            int y0 = (int)Math.Floor((p.Y - eps) / Cell), y1 = (int)Math.Floor((p.Y + eps) / Cell);
            for (int cx = x0; cx <= x1; cx++)
                for (int cy = y0; cy <= y1; cy++)
                {
                    List<int> l;
                    if (!_cells.TryGetValue(((long)cx << 32) ^ (uint)cy, out l)) continue;
                    for (int i = 0; i < l.Count; i++)
                    {
                        var s = _segs[l[i]];
                        // Each wire is added once, in the order it is first found. Further
                        // segments of a wire already found are skipped.
                        if (result.Contains(s.Wire)) continue;
                        if (Placement.DistanceToSegment(p, s.A, s.B) <= eps) result.Add(s.Wire);
                    }
                }
            return result;
        }

        /// <summary>true, если точка не совпадает ни с одной из точек wirePoints,
        /// но лежит в пределах eps от провода wireIndex.</summary>
        public bool OnInterior(System.Windows.Point p, int wireIndex, double eps, IList<System.Windows.Point> wirePoints)
        {
            // A point near any of wirePoints, as Placement.Near judges with the same eps, counts
            // as one of those points and not as the interior.
            foreach (var e in wirePoints)
                if (Placement.Near(e, p, eps)) return false;
            return QueryWires(p, eps).Contains(wireIndex);
        }
    }
}
