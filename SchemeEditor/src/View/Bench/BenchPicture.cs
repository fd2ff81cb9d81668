/*
 * Runs the bench simulation of a flattened design and saves it as PNG files: the sheet with the
 * probe overlay and short-circuit marks, the instrument panel and, when probes exist, the
 * oscilloscope. The run is either a transient up to the given time or a DC point. The code polls
 * the controller's latest snapshot until the run is done, pauses it, and then draws every image
 * from that paused state. All three images come from one BenchController, which is disposed only
 * after the last file is written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SchemeEditor.Model;
using SchemeEditor.Sim;
using SchemeEditor.Svg;

namespace SchemeEditor.View.Bench
{
    /// <summary>
    /// Снимает состояние стенда в файл: схема с приборами и картой модели, окно прибора и оцифровка,
    /// без интерфейса программы.
    /// </summary>
    public static class BenchPicture
    {
        /// <summary>
        /// Shortcut overload that uses the root sheet, a default BenchEnvironment and no scope
        /// probes.
        /// </summary>
        public static void Save(SchematicDocument doc, SymbolLibrary lib, double seconds, string png)
        {
            Save(doc, lib, seconds, png, null, new BenchEnvironment(), null);
        }

        /// <param name="sheetName">Лист стенда; без него — корневой.</param>
        /// <param name="env">Обстановка стенда.</param>
        /// <param name="probes">Цепи щупов осциллографа, по одной на название.</param>
        public static void Save(SchematicDocument doc, SymbolLibrary lib, double seconds, string png,
                                string sheetName, BenchEnvironment env, IList<string> probes)
        {
            // The design is flattened once, and the same Design feeds the bench controller, the
            // sheet scope, the probe net lookup and the short-circuit search.
            Design d = DesignBuilder.Flatten(doc, lib);
            Sheet sheet = doc.RootSheet;
            List<SheetInstance> scope = null;
            // The first sheet whose name starts with sheetName, ignoring case, is chosen. If none
            // matches, the root sheet is drawn and scope stays null for the controller.
            if (!string.IsNullOrEmpty(sheetName))
                foreach (Sheet s in doc.Sheets)
                    if (s.Name.StartsWith(sheetName, StringComparison.CurrentCultureIgnoreCase))
                    { sheet = s; scope = SimBuilder.SheetScope(d, s); break; }
            // Everything that reads the bench, including the panel and scope rendering, stays
            // inside this block, because the controller is disposed at its end.
            using (BenchController bench = new BenchController(d, lib, env, scope))
            {
                BenchOverlay ov = new BenchOverlay(bench);
                SchematicView view = new SchematicView();
                view.Document = doc;
                view.Sheet = sheet;
                view.Library = lib;
                view.ShowGrid = false;
                view.HighlightNets = false;
                // Scale 1 with no offset makes view units equal to sheet units, so the bitmap size
                // below can be taken straight from sheet.Width and sheet.Height.
                view.SetTransform(1d, new Vector(0, 0));
                view.Overlay = ov;
                if (probes != null)
                {
                    // Адрес цепи — её имя, щуп на выводе поставленной детали того же листа.
                    SheetInstance here = null;
                    // Only the first instance of the drawn sheet is used to place probes. Pins
                    // that belong to other instances of the same sheet are ignored for
                    // positioning.
                    foreach (SheetInstance k in d.Instances) if (ReferenceEquals(k.Sheet, sheet)) { here = k; break; }
                    foreach (string probeName in probes)
                        for (int n = 1; n < bench.Model.NetOfNode.Count; n++)
                        {
                            DesignNet net = bench.Model.NetOfNode[n];
                            if (net == null || !string.Equals(net.Name, probeName, StringComparison.CurrentCultureIgnoreCase))
                                continue;
                            // This position is kept when the net has no pin on the chosen
                            // instance; the probe is still attached to node n.
                            Point at = new Point(40, 40);
                            foreach (DesignPin dp in net.Pins)
                                if (ReferenceEquals(dp.Instance, here))
                                {
                                    // The pin's drawn position comes from the placed symbol of its
                                    // component, and the last match wins.
                                    foreach (PlacedPin pp in Placement.Pins(dp.Component, lib.Get(dp.Component.SymbolId)))
                                        if (ReferenceEquals(pp.Pin, dp.Pin)) at = pp.Position;
                                    break;
                                }
                            ov.ToggleProbe(sheet, at, n);
                            break;
                        }
                }
                // The time per division targets about 30 divisions over the run, rounded by
                // ScopeView.Nice. For a DC point it is fixed at 1 ms.
                double tdiv = seconds > 0 ? ScopeView.Nice(seconds / 30) : 1e-3;
                // The scope bucket is ten divisions split into 1600 columns. For example, with
                // tdiv = 1 ms the bucket is 10 ms / 1600 = 6.25 µs.
                bench.Scope.SetBucket(tdiv * 10 / 1600);
                // The largest step is ten divisions over 400, clamped to the range 1 ns to 2 ms.
                // With tdiv = 1 ms it is 25 µs.
                bench.DtMax = Math.Max(1e-9, Math.Min(2e-3, tdiv * 10 / 400));
                bench.Speed = double.PositiveInfinity;
                bench.Start();
                if (seconds > 0) bench.Run(true); else bench.ShowDc();
                // Polls every 20 ms for at most five minutes. A transient finishes when a
                // transient snapshot reaches the target time or reports a pause, and DC finishes
                // on the first non-transient snapshot. On timeout the code carries on with
                // whatever snapshot is latest.
                DateTime end = DateTime.Now.AddMinutes(5);
                while (DateTime.Now < end)
                {
                    BenchSnapshot snap = bench.Latest;
                    if (snap != null && (seconds > 0
                        ? snap.Transient && (snap.Time >= seconds || snap.Paused)
                        : !snap.Transient)) break;
                    Thread.Sleep(20);
                }
                // The run is paused before drawing, so the schematic, the panel and the scope are
                // all taken from one stopped state.
                bench.Pause(true);
                Thread.Sleep(80);
                Size size = new Size(sheet.Width, sheet.Height);
                // Short marks must be set before layout and rendering, otherwise they are missing
                // from the picture.
                ShortsFor(view, d, lib, bench);
                // The view is not hosted in a window, so measure, arrange and layout have to be
                // forced by hand before it can render.
                view.Measure(size);
                view.Arrange(new Rect(size));
                view.UpdateLayout();
                // The image is rendered at double resolution: a 1000×700 sheet gives a 2000×1400
                // pixel image at 192 DPI, with the same layout.
                double r = 2;
                RenderTargetBitmap bmp = new RenderTargetBitmap(
                    (int)(sheet.Width * r), (int)(sheet.Height * r), 96 * r, 96 * r, PixelFormats.Pbgra32);
                // A Pbgra32 render target starts transparent, so a white rectangle is drawn under
                // the view to get an opaque background.
                DrawingVisual dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                    dc.DrawRectangle(Brushes.White, null, new Rect(size));
                bmp.Render(dv);
                bmp.Render(view);
                Write(bmp, png);
                BenchPanel panel = new BenchPanel();
                panel.Bind(bench, ov);
                panel.Update(bench.Latest);
                // ChangeExtension replaces the extension, so "bench.png" becomes
                // "bench.панель.png".
                RenderControl(panel, 330, 1100, Path.ChangeExtension(png, ".панель.png"));
                if (ov.Probes.Count > 0)
                {
                    ScopeView osc = new ScopeView { TimePerDiv = tdiv };
                    osc.Capture(bench.Scope);
                    RenderControl(osc, 900, 420, Path.ChangeExtension(png, ".осциллограф.png"));
                }
            }
        }

        /// <summary>
        /// Combines the static shorts found by ShortCircuit with every snapshot issue flagged as a
        /// short. Each such issue is marked at the centre of the bounding box of the part's first
        /// unit, on that unit's instance sheet. Issues with no part, component or units are
        /// skipped.
        /// </summary>
        private static void ShortsFor(SchematicView v, Design d, SymbolLibrary lib, BenchController bench)
        {
            List<ShortMark> marks = ShortCircuit.Marks(ShortCircuit.Find(d, lib));
            BenchSnapshot snap = bench.Latest;
            if (snap != null)
                foreach (BenchIssue iss in snap.Issues)
                    if (iss.Short && iss.Part != null && iss.Part.Component != null && iss.Part.Component.Units.Count > 0)
                    {
                        ComponentItem first = iss.Part.Component.Units[0];
                        Rect box = Placement.BoundsOf(first, lib.Get(first.SymbolId), false);
                        marks.Add(new ShortMark { Sheet = iss.Part.Component.Instance.Sheet,
                            Position = new Point(box.X + box.Width / 2, box.Y + box.Height / 2) });
                    }
            v.SetShortMarks(marks);
        }

        /// <summary>
        /// Lays out a detached control inside a fixed-size white Border and renders it at double
        /// scale, so 330×1100 becomes a 660×2200 pixel image.
        /// </summary>
        private static void RenderControl(FrameworkElement c, double w, double h, string file)
        {
            Border border = new Border { Background = Brushes.White, Child = c, Width = w, Height = h };
            border.Measure(new Size(w, h));
            border.Arrange(new Rect(0, 0, w, h));
            border.UpdateLayout();
            RenderTargetBitmap bmp = new RenderTargetBitmap((int)w * 2, (int)h * 2, 192, 192, PixelFormats.Pbgra32);
            bmp.Render(border);
            Write(bmp, file);
        }

        /// <summary>
        /// Encodes one bitmap as a single-frame PNG. File.Create overwrites any existing file.
        /// </summary>
        private static void Write(BitmapSource bmp, string file)
        {
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (FileStream f = File.Create(file)) enc.Save(f);
        }
    }
}
