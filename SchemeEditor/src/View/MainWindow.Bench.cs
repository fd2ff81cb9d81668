/*
 * The main window's «Стенд» menu. «Пуск» and «Как сейчас» build a bench controller on the document
 * as it is now (the whole design, or with «Только этот лист» the shown sheet with the sheets it
 * holds), lay its overlay over the sheet view and its panel beside it, and start it in time or in
 * operating-point mode; a timer shows each new snapshot in the panel and the view. «Пауза» holds
 * the run, «Стоп» ends the bench and takes the overlay and panel away. «Осциллограф» opens the
 * scope on the running bench, its channels following the probes and its time base setting the
 * bench's largest step; «АЧХ» opens the frequency sweep. The bench works on the nets as they were
 * when the design was flattened, so any edit, another document or closing the window stops it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SchemeEditor.Model;
using SchemeEditor.Sim;
using SchemeEditor.View.Bench;

namespace SchemeEditor.View
{
    public sealed partial class MainWindow
    {
        /// <summary>The running bench; null while none runs (<see cref="_ov"/> is null then too).</summary>
        private BenchController _bench;
        /// <summary>Sheet the running bench is limited to; null when it runs the whole design.</summary>
        private Sheet _benchSheet;
        /// <summary>Side panel of the running bench, docked into the right-hand area.</summary>
        private BenchPanel _panel;
        /// <summary>Oscilloscope of the running bench while its window is open.</summary>
        private ScopeWindow _scope;
        /// <summary>Shows each new snapshot of the running bench in the panel and the view.</summary>
        private readonly DispatcherTimer _benchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        /// <summary>Serial of the snapshot last shown.</summary>
        private int _benchSerial;
        /// <summary>Checked: «Пуск» runs only the shown sheet and the sheets in its blocks.</summary>
        private readonly MenuItem _benchSheetOnly = new MenuItem { Header = "Только этот _лист", IsCheckable = true };

        /// <summary>Пуск, Как сейчас, Пауза, Стоп, Только этот лист, Осциллограф, АЧХ.</summary>
        private void BuildBenchMenu()
        {
            MenuItem menu = new MenuItem { Header = "_Стенд" };
            MenuItem pause = Item("Па_уза", () => _bench.Pause(!_bench.Paused));
            MenuItem stop = Item("_Стоп", StopBench);
            MenuItem scope = Item("_Осциллограф", OpenScope);
            menu.Items.Add(Item("_Пуск", () => { if (StartBench()) _bench.Run(true); }));
            menu.Items.Add(Item("_Как сейчас", () => { if (StartBench()) _bench.ShowDc(); }));
            menu.Items.Add(pause);
            menu.Items.Add(stop);
            menu.Items.Add(new Separator());
            menu.Items.Add(_benchSheetOnly);
            menu.Items.Add(new Separator());
            menu.Items.Add(scope);
            menu.Items.Add(Item("_АЧХ", () => new SweepWindow(this) { Owner = this }.Show()));
            // Pause works on a run in time, the others on any running bench.
            menu.SubmenuOpened += (sender, args) =>
            {
                bool on = _bench != null;
                pause.IsEnabled = on && _bench.Transient;
                pause.IsChecked = on && _bench.Transient && _bench.Paused;
                stop.IsEnabled = on;
                scope.IsEnabled = on;
            };
            _menu.Items.Add(menu);

            _benchTimer.Tick += (sender, args) => ShowBench();
            // Ends the calculation thread and the emulated devices with it.
            Closed += (sender, args) => StopBench();
        }

        /// <summary>
        /// Called by SetDocument once the new document has its undo stack: the bench of the former
        /// document stops, and any edit of this one stops the bench, whose node map was taken when
        /// the design was flattened.
        /// </summary>
        private void BenchFollowsDocument()
        {
            StopBench();
            _undo.Changed += (sender, args) => StopBench();
        }

        /// <summary>
        /// Makes sure a bench runs on the scope the menu asks for: the running one when it fits,
        /// else a new one on the document as it is now, started, with its overlay on the view and
        /// its panel beside it. False when the bench cannot be built; the user is told why.
        /// </summary>
        private bool StartBench()
        {
            Sheet sheet = _benchSheetOnly.IsChecked ? _view.Sheet : null;
            if (_bench != null && ReferenceEquals(sheet, _benchSheet)) return true;
            StopBench();
            BenchController bench;
            try
            {
                Design d = DesignBuilder.Flatten(_doc, _lib);
                bench = new BenchController(d, _lib, _env, sheet != null ? SimBuilder.SheetScope(d, sheet) : null);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Не удалось собрать стенд: " + e.Message, "Стенд",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            _bench = bench;
            _benchSheet = sheet;
            _ov = new BenchOverlay(bench);
            _ov.ProbesChanged += BenchProbesChanged;
            _panel = new BenchPanel { Width = 330 };
            _panel.Bind(bench, _ov);
            _panel.Update(bench.Latest);
            _right.Children.Add(_panel);
            _view.Overlay = _ov;
            _benchSerial = -1;
            bench.Start();
            _benchTimer.Start();
            return true;
        }

        /// <summary>
        /// Ends the running bench, if any: the scope window closes, the overlay and the panel go and
        /// the controller stops its thread and releases its session.
        /// </summary>
        private void StopBench()
        {
            if (_bench == null) return;
            _benchTimer.Stop();
            if (_scope != null)
            {
                ScopeWindow w = _scope;
                _scope = null;
                w.Close();
            }
            BenchController bench = _bench;
            _bench = null;
            _benchSheet = null;
            _ov = null;
            _view.Overlay = null;
            // The overlay's hover text would stay on the view.
            _view.ToolTip = null;
            _right.Children.Remove(_panel);
            _panel = null;
            bench.Dispose();
        }

        /// <summary>A new snapshot of the running bench goes to the panel and the view.</summary>
        private void ShowBench()
        {
            if (_bench == null) return;
            BenchSnapshot snap = _bench.Latest;
            if (snap == null || snap.Serial == _benchSerial) return;
            _benchSerial = snap.Serial;
            _panel.Update(snap);
            _view.InvalidateVisual();
        }

        /// <summary>
        /// A probe was set or removed: the scope lists the channels anew and the panel shows the
        /// probes at once, also when no new snapshot comes (operating point, pause).
        /// </summary>
        private void BenchProbesChanged()
        {
            if (_scope != null) _scope.RefreshChannels();
            _panel.Update(_bench.Latest);
        }

        /// <summary>The oscilloscope of the running bench; an open one comes to the front.</summary>
        private void OpenScope()
        {
            if (_scope != null)
            {
                _scope.Activate();
                return;
            }
            BenchController bench = _bench;
            ScopeWindow w = new ScopeWindow { Owner = this };
            // The largest step is ten divisions over 400, within 1 ns and 2 ms, as for the bench picture.
            w.TimebaseChanged += (sender, tdiv) => bench.DtMax = Math.Max(1e-9, Math.Min(2e-3, tdiv * 10 / 400));
            w.Closed += (sender, args) => { if (ReferenceEquals(_scope, w)) _scope = null; };
            w.Bind(bench);
            _scope = w;
            w.Show();
        }
    }
}
