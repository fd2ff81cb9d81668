/*
 * The bench's layer over the schematic view. Wires take a colour from their node voltage in the
 * latest snapshot (grey at 0 V, red towards the highest voltage, blue towards the lowest). Over each
 * part of the shown sheet it draws the part's state from its PartView: the glow of LEDs and lamps,
 * a frame when it is active or overloaded, a cross when it is blown, and a label with its reading,
 * switch states and knob position; then the probe marks. Mouse input becomes bench commands, all
 * through BenchController.Control: a click on a part works its first switch (a momentary one is
 * held while the button is down), a click on a wire or pin sets a probe there or removes the probe
 * under the pointer, and the wheel turns an adjustable part. Hovering shows the net's voltage or
 * the part's readings as the view's tooltip.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SchemeEditor.Model;
using SchemeEditor.Sim;
using SchemeEditor.Svg;

namespace SchemeEditor.View.Bench
{
    /// <summary>
    /// Слой стенда поверх схемы: напряжения цепей, состояние деталей, щупы; переключатели —
    /// щелчком, регуляторы — колесом мыши.
    /// </summary>
    public sealed class BenchOverlay : ISchematicOverlay
    {
        private readonly BenchController _bench;
        /// <summary>
        /// Scope channels that probes brought in. A channel the bench already had (a scope-meter
        /// part on the same node) stays when its probe goes.
        /// </summary>
        private readonly HashSet<ScopeChannel> _ownChannels = new HashSet<ScopeChannel>();
        /// <summary>Momentary switch pressed by the mouse, released on the next button up.</summary>
        private ISwitchable _held;

        private const int Steps = 16;
        /// <summary>Wire brushes from full negative (index 0) through 0 V (Steps) to full positive (2·Steps).</summary>
        private static readonly Brush[] Shades = BuildShades();
        private static Brush Fz(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        private static readonly Brush ActiveBrush = Fz(Color.FromRgb(0, 170, 70));
        private static readonly Brush AlarmBrush = Fz(Color.FromRgb(220, 0, 0));
        private static readonly Brush AlarmFill = Fz(Color.FromArgb(50, 255, 0, 0));
        private static readonly Brush LabelBack = Fz(Color.FromArgb(220, 255, 255, 240));
        private static readonly Brush LabelInk = Fz(Color.FromRgb(0, 40, 110));

        /// <summary>Щупы, поставленные на схему; их каналы — в осциллографе стенда.</summary>
        public readonly List<Probe> Probes = new List<Probe>();

        /// <summary>Щуп поставлен или снят (окну — обновить каналы осциллографа).</summary>
        public event Action ProbesChanged;

        public BenchOverlay(BenchController bench)
        {
            _bench = bench;
        }

        private static Brush[] BuildShades()
        {
            Color zero = Color.FromRgb(128, 128, 128), plus = Color.FromRgb(230, 20, 20), minus = Color.FromRgb(20, 60, 230);
            Brush[] b = new Brush[2 * Steps + 1];
            for (int k = -Steps; k <= Steps; k++)
            {
                Color end = k < 0 ? minus : plus;
                double t = Math.Abs(k) / (double)Steps;
                b[k + Steps] = Fz(Color.FromRgb((byte)(zero.R + (end.R - zero.R) * t),
                    (byte)(zero.G + (end.G - zero.G) * t), (byte)(zero.B + (end.B - zero.B) * t)));
            }
            return b;
        }

        // ------------------------------------------------------------ щупы

        /// <summary>
        /// Removes the probe at that sheet and point (and its scope channel) or, when there is none,
        /// puts a probe there on the given node: named after the node's net, with a scope channel
        /// and a two-terminal part of that net for the meters. Returns the new probe, or null when
        /// one was removed.
        /// </summary>
        public Probe ToggleProbe(Sheet sheet, Point at, int node)
        {
            foreach (Probe old in Probes)
                if (ReferenceEquals(old.Sheet, sheet) && Placement.Near(old.Position, at, Connectivity.Eps))
                {
                    Probes.Remove(old);
                    if (_ownChannels.Contains(old.Channel) && !Probes.Exists(p => ReferenceEquals(p.Channel, old.Channel)))
                    {
                        _ownChannels.Remove(old.Channel);
                        _bench.Scope.Remove(old.Channel);
                    }
                    ProbesChanged?.Invoke();
                    return null;
                }
            BenchModel m = _bench.Model;
            DesignNet net = node > 0 && node < m.NetOfNode.Count ? m.NetOfNode[node] : null;
            string name = net != null ? net.Name : m.NodeName(node);
            bool had;
            lock (_bench.Scope.Lock) had = _bench.Scope.Channels.Exists(c => c.Node == node && c.NodeMinus == 0);
            Probe pr = new Probe { Sheet = sheet, Position = at, Node = node, Name = name, Part = TwoTerminalOn(node) };
            pr.Channel = _bench.Scope.Add(node, 0, name);
            if (!had) _ownChannels.Add(pr.Channel);
            Probes.Add(pr);
            ProbesChanged?.Invoke();
            return pr;
        }

        /// <summary>
        /// The first simulated part with exactly two outer pins, one of them on the node (inner
        /// nodes are keyed "#…"); null when the net has none.
        /// </summary>
        private BenchPart TwoTerminalOn(int node)
        {
            foreach (BenchPart p in _bench.Model.Parts)
            {
                if (p.Main == null || p.NotSimulated) continue;
                int pins = 0;
                bool on = false;
                foreach (KeyValuePair<string, int> kv in p.PinNodes)
                {
                    if (kv.Key.StartsWith("#", StringComparison.Ordinal)) continue;
                    pins++;
                    if (kv.Value == node) on = true;
                }
                if (pins == 2 && on) return p;
            }
            return null;
        }

        // ------------------------------------------------------------ ISchematicOverlay

        /// <summary>Colour of the net's node voltage in the latest snapshot; null before the first one.</summary>
        public Brush WireBrush(SchematicView view, LocalNet net)
        {
            BenchSnapshot snap = _bench.Latest;
            if (snap == null) return null;
            int node = _bench.Model.NodeOfLocal(InstanceOf(view.Sheet), net);
            if (node < 0 || node >= snap.NodeV.Length) return null;
            double v = snap.NodeV[node];
            // The snapshot's range always holds 0, so each side is scaled on its own.
            double t = v > 0 && snap.VMax > 0 ? v / snap.VMax : v < 0 && snap.VMin < 0 ? -v / snap.VMin : 0;
            return Shades[(int)Math.Round(Math.Max(-1, Math.Min(1, t)) * Steps) + Steps];
        }

        public void Render(DrawingContext dc, SchematicView view)
        {
            Sheet sheet = view.Sheet;
            if (sheet == null) return;
            double px = 1 / view.Scale;
            SheetInstance inst = InstanceOf(sheet);
            BenchSnapshot snap = _bench.Latest;
            if (snap != null)
                foreach (KeyValuePair<BenchPart, PartView> kv in snap.Parts)
                    if (OnSheet(kv.Key, inst)) DrawPart(dc, view, kv.Key, kv.Value, px);
            foreach (Probe pr in Probes)
            {
                if (!ReferenceEquals(pr.Sheet, sheet)) continue;
                Color c = pr.Channel != null ? pr.Channel.Color : Colors.Yellow;
                dc.DrawEllipse(Fz(c), new Pen(Brushes.Black, 1.5 * px), pr.Position, 5 * px, 5 * px);
                string text = pr.Name;
                if (snap != null && pr.Node > 0 && pr.Node < snap.NodeV.Length) text += "  " + SimValue.Volts(snap.NodeV[pr.Node]);
                Label(dc, view, text, new Point(pr.Position.X + 8 * px, pr.Position.Y - 16 * px), px, true);
            }
        }

        /// <summary>
        /// The part's state over its units: glow in the part's colour, a green frame when active, a
        /// red one when overloaded, a red cross when blown, and below it a label with the reading,
        /// the switch states and the knob position.
        /// </summary>
        private void DrawPart(DrawingContext dc, SchematicView view, BenchPart part, PartView pv, double px)
        {
            Rect box = BoxOf(view, part);
            if (pv.Glow > 0)
            {
                SolidColorBrush own = SvgParser.ResolveBrush(part.Color, null) as SolidColorBrush;
                Color c = own != null ? own.Color : Color.FromRgb(255, 210, 40);
                RadialGradientBrush glow = new RadialGradientBrush(
                    Color.FromArgb((byte)(220 * Math.Min(1, pv.Glow)), c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B));
                double r = Math.Max(box.Width, box.Height) * 0.8;
                dc.DrawEllipse(glow, null, new Point(box.X + box.Width / 2, box.Y + box.Height / 2), r, r);
            }
            Rect frame = Rect.Inflate(box, 3 * px, 3 * px);
            if (pv.Active) dc.DrawRoundedRectangle(null, new Pen(ActiveBrush, 2 * px), frame, 3 * px, 3 * px);
            if (pv.Overload) dc.DrawRectangle(AlarmFill, new Pen(AlarmBrush, 2.5 * px), frame);
            if (pv.Blown)
            {
                Pen cross = new Pen(AlarmBrush, 3 * px);
                dc.DrawLine(cross, box.TopLeft, box.BottomRight);
                dc.DrawLine(cross, box.TopRight, box.BottomLeft);
            }
            List<string> lines = new List<string>();
            if (!string.IsNullOrEmpty(pv.Reading)) lines.Add(pv.Reading);
            for (int i = 0; i < pv.States.Length && i < part.Switches.Count; i++)
                lines.Add((part.Switches.Count > 1 ? part.SwitchNames[i] + ": " : "") + part.Switches[i].StateName(pv.States[i]));
            if (!double.IsNaN(pv.Adjust)) lines.Add(part.AdjustCaption + " " + SimValue.Percent(pv.Adjust));
            if (lines.Count > 0) Label(dc, view, string.Join("\n", lines), new Point(box.X, box.Bottom + 4 * px), px, false);
        }

        /// <summary>Text of a fixed screen size on a light plate, its top left at the point.</summary>
        private static void Label(DrawingContext dc, SchematicView view, string text, Point at, double px, bool bold)
        {
            FormattedText ft = view.Formatted(text, 11 * px, bold, false, LabelInk);
            dc.DrawRectangle(LabelBack, null, new Rect(at.X - 2 * px, at.Y - px, ft.Width + 4 * px, ft.Height + 2 * px));
            dc.DrawText(ft, at);
        }

        public bool MouseDown(SchematicView view, Point world, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left || view.Sheet == null) return false;
            double px = 1 / view.Scale;
            foreach (Probe pr in Probes)
                if (ReferenceEquals(pr.Sheet, view.Sheet) && Placement.Near(pr.Position, world, 6 * px))
                {
                    ToggleProbe(pr.Sheet, pr.Position, pr.Node);
                    view.InvalidateVisual();
                    return true;
                }
            BenchPart part = PartAt(view, world, true);
            if (part != null)
            {
                // A part with several switches is worked by its first one here; the panel has them all.
                ISwitchable sw = part.Switches[0];
                if (sw.Momentary)
                {
                    _held = sw;
                    view.CaptureMouse();
                    _bench.Control(s => sw.State = 1);
                }
                else _bench.Control(s => sw.State = (sw.State + 1) % Math.Max(1, sw.StateCount));
                return true;
            }
            int node = NodeAt(view, world, 4 * px);
            if (node <= 0) return false;
            ToggleProbe(view.Sheet, world, node);
            view.InvalidateVisual();
            return true;
        }

        public bool MouseUp(SchematicView view, Point world, MouseButtonEventArgs e)
        {
            if (_held == null || e.ChangedButton != MouseButton.Left) return false;
            ISwitchable sw = _held;
            _held = null;
            view.ReleaseMouseCapture();
            _bench.Control(s => sw.State = 0);
            return true;
        }

        /// <summary>The tooltip names the net under the pointer with its voltage, or the part with its readings.</summary>
        public void MouseMove(SchematicView view, Point world)
        {
            if (view.Sheet == null) return;
            BenchSnapshot snap = _bench.Latest;
            string tip = null;
            BenchPart part = PartAt(view, world, false);
            PartView pv;
            int node = NodeAt(view, world, 4 / view.Scale);
            if (part != null)
            {
                tip = part.ToString();
                if (snap != null && snap.Parts.TryGetValue(part, out pv))
                    tip += "\nU = " + SimValue.Volts(pv.V) + ", I = " + SimValue.Amps(snap.Transient ? pv.AvgI : pv.I) + ", P = " + SimValue.Watts(Math.Abs(pv.P));
                if (part.Switches.Count > 0) tip += "\nщелчок — переключить";
                if (part.Adjust != null) tip += "\nколесо — " + part.AdjustCaption;
            }
            else if (node >= 0)
            {
                tip = _bench.Model.NodeName(node);
                if (snap != null && node < snap.NodeV.Length) tip += ": " + SimValue.Volts(snap.NodeV[node]);
                if (node > 0) tip += "\nщелчок — щуп";
            }
            if (!Equals(view.ToolTip, tip)) view.ToolTip = tip;
        }

        public bool MouseWheel(SchematicView view, Point world, int delta)
        {
            BenchPart part = PartAt(view, world, false);
            if (part == null || part.Adjust == null) return false;
            IAdjustable adj = part.Adjust;
            // 5 % of the travel per wheel notch; the part clamps its own value.
            double step = delta / 120.0 * 0.05;
            _bench.Control(s => adj.Value += step);
            return true;
        }

        // ------------------------------------------------------------ поиск на листе

        /// <summary>The sheet's first instance in the design, as BenchPicture places probes.</summary>
        private SheetInstance InstanceOf(Sheet sheet)
        {
            foreach (SheetInstance k in _bench.Model.Design.Instances)
                if (ReferenceEquals(k.Sheet, sheet)) return k;
            return null;
        }

        /// <summary>The part has a placed unit on this instance of the shown sheet.</summary>
        private static bool OnSheet(BenchPart p, SheetInstance inst)
        {
            return inst != null && p.Component != null && ReferenceEquals(p.Component.Instance, inst) && p.Component.Units.Count > 0;
        }

        /// <summary>Union of the bodies of the part's units.</summary>
        private static Rect BoxOf(SchematicView view, BenchPart part)
        {
            Rect box = Rect.Empty;
            foreach (ComponentItem u in part.Component.Units)
                box.Union(Placement.BoundsOf(u, view.Library != null ? view.Library.Get(u.SymbolId) : null, false));
            return box;
        }

        /// <summary>Part of the shown sheet under the point; with <paramref name="switches"/> only one that has switches.</summary>
        private BenchPart PartAt(SchematicView view, Point world, bool switches)
        {
            SheetInstance inst = InstanceOf(view.Sheet);
            foreach (BenchPart p in _bench.Model.Parts)
                if (OnSheet(p, inst) && (!switches || p.Switches.Count > 0)
                    && BoxOf(view, p).Contains(world))
                    return p;
            return null;
        }

        /// <summary>Bench node of the wire or pin under the point; -1 when there is none.</summary>
        private int NodeAt(SchematicView view, Point world, double eps)
        {
            SheetConnectivity conn = Connectivity.Of(view.Sheet, view.Library);
            LocalNet net = conn.NetAt(world, eps);
            if (net == null)
                foreach (LocalNet n in conn.Nets)
                    if (n.Pins.Exists(pp => Placement.Near(pp.Position, world, eps))) { net = n; break; }
            return net != null ? _bench.Model.NodeOfLocal(InstanceOf(view.Sheet), net) : -1;
        }
    }
}
