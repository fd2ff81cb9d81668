/*
 * The bench's side panel, built in code by Bind for one BenchController and its overlay: the state
 * of the run, the probes' meters, the speed presets, the parts' switches and knobs, the voltages of
 * supplies taken from net labels, the surroundings the circuit reads (the temperature always, the
 * rest only when its model needs them), sound with volume and WAV recording when the circuit has a
 * sound source, fuse replacement and the list of remarks. Every change of the running bench goes
 * through BenchController.Control, except speed and sound, which the controller's own members
 * queue. Update fills the readings from one snapshot synchronously; the switch and knob
 * controls follow the snapshot too, so clicks on the schematic show here as well.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SchemeEditor.Sim;

namespace SchemeEditor.View.Bench
{
    /// <summary>
    /// Панель стенда: режим и время расчёта, приборы щупов, скорость, переключатели и регуляторы
    /// деталей, обстановка стенда, звук, предохранители, замечания.
    /// </summary>
    public sealed class BenchPanel : ScrollViewer
    {
        private readonly StackPanel _stack = new StackPanel { Margin = new Thickness(6) };
        private readonly TextBlock _state = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick };
        private readonly TextBlock _sound = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray };
        private readonly TextBlock _record = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
        private readonly StackPanel _probes = new StackPanel();
        private readonly StackPanel _issues = new StackPanel();
        /// <summary>Speed buttons with their speed, so the one in force can be marked.</summary>
        private readonly List<KeyValuePair<Button, double>> _speedButtons = new List<KeyValuePair<Button, double>>();
        /// <summary>Switch and knob controls, each set from a snapshot by Update.</summary>
        private readonly List<Action<BenchSnapshot>> _follow = new List<Action<BenchSnapshot>>();
        private BenchController _bench;
        private BenchOverlay _ov;
        /// <summary>Serial of the last snapshot whose energy the probes took in.</summary>
        private int _serial = -1;
        /// <summary>Set while Update moves a slider, so its handler does not send the value back.</summary>
        private bool _showing;

        public BenchPanel()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Content = _stack;
        }

        private static TextBlock Label(string s) =>
            new TextBlock { Text = s, Margin = new Thickness(0, 10, 0, 2), Foreground = Brushes.DimGray, FontWeight = FontWeights.Bold };

        /// <summary>Строит органы управления для этого стенда (прежний стенд отпускается).</summary>
        public void Bind(BenchController bench, BenchOverlay ov)
        {
            if (_bench != null)
            {
                _bench.SpeedRequested -= ShowSpeed;
                _bench.RecordingSaved -= RecordingSaved;
            }
            _bench = bench;
            _ov = ov;
            _serial = -1;
            _stack.Children.Clear();
            _speedButtons.Clear();
            _follow.Clear();
            _record.Text = "";

            _stack.Children.Add(Label("Стенд"));
            _stack.Children.Add(_state);
            _stack.Children.Add(_error);
            _stack.Children.Add(_sound);
            _stack.Children.Add(Label("Щупы"));
            _stack.Children.Add(_probes);

            // Presets as on the CoreS3 window: each speed with its largest step, the two fastest coarse.
            _stack.Children.Add(Label("Скорость"));
            WrapPanel speeds = new WrapPanel();
            AddSpeed(speeds, "Обычное время", 1, 0.0001, false);
            AddSpeed(speeds, "×10", 10, 0.002, false);
            AddSpeed(speeds, "×100", 100, 0.02, true);
            AddSpeed(speeds, "Как можно быстрее", double.PositiveInfinity, 0.02, true);
            _stack.Children.Add(speeds);
            ShowSpeed(bench.Speed);
            bench.SpeedRequested += ShowSpeed;

            BuildParts();
            BuildSupplies();
            BuildEnvironment();
            if (bench.HasSound) BuildSound();

            Button fuses = new Button { Content = "Заменить предохранители", Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(8, 3, 8, 3), HorizontalAlignment = HorizontalAlignment.Left };
            fuses.Click += (sender, args) => _bench.Control(s => s.ReplaceFuses());
            _stack.Children.Add(fuses);

            _stack.Children.Add(Label("Замечания"));
            _stack.Children.Add(_issues);
        }

        private void AddSpeed(Panel row, string text, double speed, double dt, bool coarse)
        {
            Button b = new Button { Content = text, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 4, 4) };
            b.Click += (sender, args) => _bench.RequestSpeed(speed, dt, coarse);
            _speedButtons.Add(new KeyValuePair<Button, double>(b, speed));
            row.Children.Add(b);
        }

        /// <summary>Marks the button of the speed asked for (SpeedRequested comes on the asking, UI thread).</summary>
        private void ShowSpeed(double speed)
        {
            foreach (KeyValuePair<Button, double> pair in _speedButtons)
                pair.Key.FontWeight = pair.Value == speed ? FontWeights.Bold : FontWeights.Normal;
        }

        /// <summary>
        /// One row per switch (a button that shows its state; a momentary one is held while
        /// pressed) and one slider per knob, for every part that has them.
        /// </summary>
        private void BuildParts()
        {
            StackPanel parts = new StackPanel();
            foreach (BenchPart p in _bench.Model.Parts)
            {
                BenchPart part = p;
                for (int i = 0; i < part.Switches.Count; i++)
                {
                    ISwitchable sw = part.Switches[i];
                    int index = i;
                    DockPanel row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                    Button b = new Button { Content = sw.StateName(sw.State), MinWidth = 80, Padding = new Thickness(6, 1, 6, 1) };
                    DockPanel.SetDock(b, Dock.Right);
                    if (sw.Momentary)
                    {
                        // Preview events, because the button itself takes the plain mouse events.
                        b.PreviewMouseLeftButtonDown += (sender, args) => _bench.Control(s => sw.State = 1);
                        b.PreviewMouseLeftButtonUp += (sender, args) => _bench.Control(s => sw.State = 0);
                    }
                    else b.Click += (sender, args) => _bench.Control(s => sw.State = (sw.State + 1) % Math.Max(1, sw.StateCount));
                    row.Children.Add(b);
                    row.Children.Add(new TextBlock { Text = i < part.SwitchNames.Count ? part.SwitchNames[i] : part.Designator, VerticalAlignment = VerticalAlignment.Center });
                    parts.Children.Add(row);
                    _follow.Add(snap =>
                    {
                        PartView pv;
                        if (snap.Parts.TryGetValue(part, out pv) && index < pv.States.Length) b.Content = sw.StateName(pv.States[index]);
                    });
                }
                if (part.Adjust != null)
                {
                    IAdjustable adj = part.Adjust;
                    Slider knob = AddSlider(parts, part.Designator + " — " + part.AdjustCaption, 0, 1, adj.Value,
                        SimValue.Percent, v => _bench.Control(s => adj.Value = v));
                    _follow.Add(snap =>
                    {
                        PartView pv;
                        // A knob being dragged keeps the user's value.
                        if (knob.IsMouseCaptureWithin || !snap.Parts.TryGetValue(part, out pv) || double.IsNaN(pv.Adjust)) return;
                        _showing = true;
                        knob.Value = pv.Adjust;
                        _showing = false;
                    });
                }
            }
            if (parts.Children.Count == 0) return;
            _stack.Children.Add(Label("Переключатели и регуляторы"));
            _stack.Children.Add(parts);
        }

        /// <summary>
        /// «Внешнее питание»: a voltage field for each supply taken from net labels. A typed value goes
        /// into the window's environment under the supply's key, which the next builds read, and
        /// into the running source's wave; text that does not parse leaves the value as it was.
        /// </summary>
        private void BuildSupplies()
        {
            StackPanel box = new StackPanel();
            foreach (BenchPart p in _bench.Model.Parts)
            {
                VoltageSourceElement vs = p.Main as VoltageSourceElement;
                if (!p.LabelSupply || vs == null) continue;
                string key = p.Designator;
                bool ac = vs.Wave is SineWave;
                // An AC supply is shown and typed as its RMS value, as the labels give it.
                double now = ac ? ((SineWave)vs.Wave).Amplitude / Math.Sqrt(2.0) : ((DcWave)vs.Wave).Value;
                DockPanel row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                TextBox field = new TextBox { Text = SimValue.Volts(now), Width = 80 };
                DockPanel.SetDock(field, Dock.Right);
                row.Children.Add(field);
                row.Children.Add(new TextBlock { Text = key + (ac ? ", ~50 Гц" : ""), VerticalAlignment = VerticalAlignment.Center });
                Action commit = () =>
                {
                    double v = SimValue.Parse(field.Text, now);
                    field.Text = SimValue.Volts(v);
                    if (v == now) return;
                    now = v;
                    _bench.Session.Env.SupplyOverrides[key] = v;
                    Waveform w = ac ? new SineWave(0.0, v * Math.Sqrt(2.0), 50.0) : (Waveform)new DcWave(v);
                    _bench.Control(s => vs.Wave = w);
                };
                field.LostFocus += (sender, args) => commit();
                field.KeyDown += (sender, args) => { if (args.Key == System.Windows.Input.Key.Enter) commit(); };
                box.Children.Add(row);
            }
            if (box.Children.Count == 0) return;
            _stack.Children.Add(Label("Внешнее питание"));
            _stack.Children.Add(box);
        }

        /// <summary>
        /// The surroundings each kind of part reads, shown only when the model has such a part; the
        /// temperature, which many parts and the boards read, on every bench.
        /// </summary>
        private void BuildEnvironment()
        {
            BenchModel m = _bench.Model;
            BenchEnvironment env = _bench.Session.Env;
            StackPanel box = new StackPanel();
            if (m.HasTouch)
            {
                CheckBox touch = new CheckBox { Content = "палец на пластинах касания", IsChecked = env.Touching, Margin = new Thickness(0, 4, 0, 0) };
                touch.Click += (sender, args) => { bool on = touch.IsChecked == true; _bench.Control(s => s.Env.Touching = on); };
                box.Children.Add(touch);
                Env(box, "Сопротивление кожи", 10e3, 2e6, env.SkinOhms, SimValue.Ohms, (e, v) => e.SkinOhms = v);
            }
            if (m.HasEcg)
                Env(box, "Пульс бодрствования, ударов в минуту", 30, 200, env.HeartRate, v => v.ToString("0"), (e, v) => e.HeartRate = v);
            if (m.HasAntenna)
            {
                Env(box, "Станция: несущая", 100e3, 30e6, env.AntennaCarrierHz, SimValue.Hertz, (e, v) => e.AntennaCarrierHz = v);
                Env(box, "Станция: уровень в антенне", 0, 0.5, env.AntennaAmplitude, SimValue.Volts, (e, v) => e.AntennaAmplitude = v);
                Env(box, "Станция: частота модуляции", 50, 10e3, env.AntennaModHz, SimValue.Hertz, (e, v) => e.AntennaModHz = v);
                Env(box, "Станция: глубина модуляции", 0, 1, env.AntennaModDepth, SimValue.Percent, (e, v) => e.AntennaModDepth = v);
            }
            if (m.HasMic)
            {
                Env(box, "Микрофон: тон", 50, 10e3, env.MicToneHz, SimValue.Hertz, (e, v) => e.MicToneHz = v);
                Env(box, "Микрофон: громкость тона", 0, 1, env.MicLevel, SimValue.Percent, (e, v) => e.MicLevel = v);
            }
            if (m.HasLight)
                Env(box, "Освещённость", 0, 1, env.Light, SimValue.Percent, (e, v) => e.Light = v);
            Env(box, "Температура", -40, 125, env.TemperatureC, v => v.ToString("0.#") + " °C", (e, v) => e.TemperatureC = v);
            if (m.HasAir)
            {
                Env(box, "CO₂", 400, 5000, env.Co2Ppm, v => v.ToString("0") + " ppm", (e, v) => e.Co2Ppm = v);
                Env(box, "Летучие органические (TVOC)", 0, 3000, env.TvocPpb, v => v.ToString("0") + " ppb", (e, v) => e.TvocPpb = v);
                Env(box, "Влажность", 0, 100, env.HumidityPercent, v => v.ToString("0") + " %", (e, v) => e.HumidityPercent = v);
            }
            _stack.Children.Add(Label("Обстановка стенда"));
            _stack.Children.Add(box);
        }

        private void Env(Panel to, string caption, double min, double max, double value, Func<double, string> show, Action<BenchEnvironment, double> set)
        {
            AddSlider(to, caption, min, max, value, show, v => _bench.Control(s => set(s.Env, v)));
        }

        /// <summary>
        /// A caption with the value and a slider under it. The value is set before the handler is
        /// hooked, so building the slider sends nothing; later moves call <paramref name="set"/>.
        /// </summary>
        private Slider AddSlider(Panel to, string caption, double min, double max, double value, Func<double, string> show, Action<double> set)
        {
            TextBlock text = new TextBlock { Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
            Slider slider = new Slider { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)) };
            text.Text = caption + ": " + show(slider.Value);
            slider.ValueChanged += (sender, args) =>
            {
                text.Text = caption + ": " + show(slider.Value);
                if (!_showing) set(slider.Value);
            };
            to.Children.Add(text);
            to.Children.Add(slider);
            return slider;
        }

        /// <summary>Sound through the speakers, its volume, and a WAV of a given stretch of circuit time.</summary>
        private void BuildSound()
        {
            _stack.Children.Add(Label("Звук"));
            CheckBox on = new CheckBox { Content = "звучать через колонки", IsChecked = _bench.SoundOn };
            on.Click += (sender, args) => _bench.SoundOn = on.IsChecked == true;
            _stack.Children.Add(on);
            AddSlider(_stack, "Громкость", 0, 1, _bench.Volume, SimValue.Percent, v => _bench.Volume = v);
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            TextBox seconds = new TextBox { Text = "3", Width = 50 };
            row.Children.Add(new TextBlock { Text = "запись, с схемы ", VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(seconds);
            Button rec = new Button { Content = "WAV…", Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(6, 1, 6, 1) };
            rec.Click += (sender, args) =>
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog { Filter = "WAV (*.wav)|*.wav", FileName = "стенд.wav" };
                if (dlg.ShowDialog() != true) return;
                _bench.Record(SimValue.Parse(seconds.Text, 3), dlg.FileName);
                _record.Text = "идёт запись…";
            };
            row.Children.Add(rec);
            _stack.Children.Add(row);
            _stack.Children.Add(_record);
            _bench.RecordingSaved += RecordingSaved;
        }

        /// <summary>Raised on the bench thread: the text is set on the panel's own thread.</summary>
        private void RecordingSaved(string result)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                _record.Text = result.StartsWith("!", StringComparison.Ordinal) ? "запись не удалась: " + result.Substring(1) : "записано: " + result));
        }

        /// <summary>Показывает снимок стенда; null — расчёта ещё нет.</summary>
        public void Update(BenchSnapshot snap)
        {
            _probes.Children.Clear();
            _issues.Children.Clear();
            if (_bench == null) return;
            if (snap == null)
            {
                _state.Text = "расчёта ещё нет";
                _error.Text = "";
                _sound.Text = "";
                return;
            }
            string text = "Время схемы: " + SimValue.Seconds(snap.Time) + "\nРежим: "
                        + (!snap.Transient ? "как сейчас (рабочая точка)" : snap.Paused ? "пауза" : "работа во времени");
            if (snap.Transient && snap.Rate > 0) text += "\nСкорость расчёта: ×" + snap.Rate.ToString("0.00");
            _state.Text = text;
            _error.Text = snap.Error;
            _sound.Text = snap.SoundStatus;

            // Energy is taken in once per snapshot, however often the same one is shown.
            bool fresh = snap.Serial != _serial;
            _serial = snap.Serial;
            foreach (Probe pr in _ov.Probes)
            {
                if (fresh) ProbeMeters.Accumulate(pr, snap);
                StackPanel head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                if (pr.Channel != null) head.Children.Add(new Border { Width = 12, Height = 12, Background = new SolidColorBrush(pr.Channel.Color), Margin = new Thickness(0, 0, 4, 0) });
                head.Children.Add(new TextBlock { Text = pr.Name, FontWeight = FontWeights.Bold });
                _probes.Children.Add(head);
                _probes.Children.Add(new TextBlock
                {
                    Text = ProbeMeters.Text(pr, snap, _bench.Scope, _ov.Probes[0], _bench.Session.Env.TemperatureC),
                    FontSize = 11, TextWrapping = TextWrapping.Wrap
                });
            }
            if (_ov.Probes.Count == 0) _probes.Children.Add(new TextBlock { Text = "щелчок по проводу ставит щуп", Foreground = Brushes.DimGray });

            foreach (BenchIssue iss in snap.Issues)
                _issues.Children.Add(new TextBlock
                {
                    Text = iss.ToString(), TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 0, 0, 2),
                    Foreground = iss.Level == IssueLevel.Error ? Brushes.Firebrick : iss.Level == IssueLevel.Warning ? Brushes.DarkGoldenrod : Brushes.Black
                });
            if (snap.Issues.Count == 0) _issues.Children.Add(new TextBlock { Text = "нет", Foreground = Brushes.DimGray });

            foreach (Action<BenchSnapshot> f in _follow) f(snap);
        }
    }
}
