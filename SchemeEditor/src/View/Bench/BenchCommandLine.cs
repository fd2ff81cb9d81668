/*
 * Runs the bench without a window and returns a process exit code. The code is 2 when no scheme is
 * found or the run throws, 1 when the report contains "Ошибка:", and 0 otherwise. The arguments
 * set the scheme, the simulated time, the environment values and any extra outputs. The report
 * text is built from the base run, an optional sweep and an optional WAV summary, and it is
 * written out before the PNG is made. RecordWav steps the simulation itself, collects the sound
 * samples, saves them, and summarises their level and pitch as numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SchemeEditor.Model;
using SchemeEditor.Sim;
using SchemeEditor.Svg;

namespace SchemeEditor.View.Bench
{
    /// <summary>
    /// Стенд из командной строки: схема рассчитывается без окна, отчёт пишется в текстовый файл,
    /// по желанию — также звук в WAV и картинка в PNG.
    /// </summary>
    public static class BenchCommandLine
    {
        public static int Run(string[] args)
        {
            string a = null, out_ = null, png = null, sheet = null; string[] probes = null, sweeps = null;
            string wav = null;
            double time = 0; var env = new BenchEnvironment();
            for (int i = 0; i < args.Length; i++)
            {
                string x = args[i];
                // --bench takes the next argument only if it does not start with "--". Otherwise
                // the first bare argument that names an existing file becomes the scheme. Unknown
                // flags are ignored.
                if (x == "--bench" && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) a = args[++i];
                else if (x == "--time" && i + 1 < args.Length) time = SimValue.Parse(args[++i], 0);
                else if (x == "--out" && i + 1 < args.Length) out_ = args[++i];
                else if (x == "--png" && i + 1 < args.Length) png = args[++i];
                else if (x == "--sheet" && i + 1 < args.Length) sheet = args[++i];
                else if (x == "--probes" && i + 1 < args.Length) probes = args[++i].Split(',');
                else if (x == "--sweep" && i + 1 < args.Length) sweeps = args[++i].Split(',');
                else if (x == "--wav" && i + 1 < args.Length) wav = args[++i];
                else if (x == "--touch" && i + 1 < args.Length) { env.Touching = true; env.SkinOhms = SimValue.Parse(args[++i], 3e5); }
                else if (x == "--light" && i + 1 < args.Length) env.Light = SimValue.Parse(args[++i], 0.5);
                else if (x == "--temp" && i + 1 < args.Length) env.TemperatureC = SimValue.Parse(args[++i], 25);
                else if (x == "--co2" && i + 1 < args.Length) env.Co2Ppm = SimValue.Parse(args[++i], 600);
                else if (x == "--tvoc" && i + 1 < args.Length) env.TvocPpb = SimValue.Parse(args[++i], 100);
                else if (x == "--humidity" && i + 1 < args.Length) env.HumidityPercent = SimValue.Parse(args[++i], 45);
                else if (a == null && File.Exists(x)) a = x;
            }
            if (a == null) return 2;
            // For example, "a.sch" gives "a.стенд.txt".
            if (out_ == null) out_ = Path.ChangeExtension(a, ".стенд.txt");
            try
            {
                var lib = new SymbolLibrary(); lib.Load(SymbolLibrary.DefaultFolder);
                SchematicDocument doc = DocumentIO.Load(a);
                string report = BenchReport.Run(doc, lib, time, env, sheet);
                if (sweeps != null) report += "\n" + BenchReport.Sweep(doc, lib, env, sheet, sweeps);
                // If --time is missing or not positive, the recording lasts 3 s.
                if (wav != null) report += "\n" + RecordWav(doc, lib, env, time > 0 ? time : 3.0, wav);
                File.WriteAllText(out_, report, new UTF8Encoding(true));
                if (png != null)
                    BenchPicture.Save(doc, lib, time, png, sheet, env, probes);
                return report.Contains("Ошибка:") ? 1 : 0;
            }
            catch (Exception e) { File.WriteAllText(out_, "Сбой стенда: " + e, new UTF8Encoding(true)); return 2; }
        }

        /// <summary>
        /// Записать звук стенда в WAV и в конце отчёта сказать, как это прозвучало, числами, чтобы не ждать ушами.
        /// </summary>
        private static string RecordWav(SchematicDocument doc, SymbolLibrary lib, BenchEnvironment env, double seconds, string path)
        {
            var s = new BenchSession(DesignBuilder.Flatten(doc, lib), lib, env);
            var sound = new SoundTap(s.Model);
            if (!sound.HasSound) return "ЗВУК: на схеме нет динамиков, наушников и звукоизлучателей.";
            // Each step is capped at two 44100 Hz sample periods, so the engine never jumps past a
            // sample that SoundTap needs.
            s.Engine.DtMax = 2.0 / SoundTap.Rate;
            s.Begin(false); sound.Reset(0);
            var samples = new List<float>();
            while (s.Engine.Time < seconds)
            {
                if (!s.Step()) return "ЗВУК: расчёт остановлен — " + s.Engine.LastError;
                sound.Feed(s, x => samples.Add(x));
            }
            SoundTap.SaveWav(path, samples);
            // The first half of the samples counts as warm-up. The RMS and the crossing count use
            // only the second half, and only upward crossings are counted.
            int warmup = samples.Count / 2; double sum = 0; int zeroCrossings = 0;
            for (int i = warmup; i < samples.Count; i++)
            {
                sum += samples[i] * samples[i];
                if (i > warmup && samples[i - 1] < 0 && samples[i] >= 0) zeroCrossings++;
            }
            // Max(1, …) prevents a divide by zero when no samples were captured.
            int captured = Math.Max(1, samples.Count - warmup);
            double peakAll = 0, peakFirst = 0;
            for (int i = 0; i < samples.Count; i++)
            {
                peakAll = Math.Max(peakAll, Math.Abs(samples[i]));
                // 882 samples is the first 20 ms at 44100 Hz.
                if (i < SoundTap.Rate / 50) peakFirst = Math.Max(peakFirst, Math.Abs(samples[i]));
            }
            double rms = Math.Sqrt(sum / captured);
            // For example, an RMS of 0.1 gives −20.0 dB. Total silence reports −999.
            double dBov = rms > 0 ? 20 * Math.Log10(rms) : -999;
            return "ЗВУК: " + SimValue.Seconds(seconds) + " в " + path
                 + "; уровень " + dBov.ToString("0.0") + " дБ полной шкалы, пик на выходе " + peakAll.ToString("0.000")
                 + " (до защиты " + sound.Peak.ToString("0.00") + "), за первые 20 мс " + peakFirst.ToString("0.000")
                 + ", переходов через ноль " + (zeroCrossings * (double)SoundTap.Rate / captured).ToString("0") + " в секунду.";
        }
    }
}
