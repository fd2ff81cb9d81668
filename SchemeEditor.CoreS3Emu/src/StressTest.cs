/*
 * Checks that the design has been saved, builds a list of cases from the buttons and supply
 * modules found in the design, and hands the work to a background task that always clears Active
 * when it ends. Run builds the firmware once when a path is set, writes that path into the design
 * text, and starts each case as a separate bench process of this same executable, at most three at
 * a time. RunCase writes a copy of the design for its case, waits for the process and grades the
 * case from the protocol, log and USB files into Level, Summary and Issues. The report and the
 * final Status come only after every case has finished. Status and Active are written from worker
 * threads and are volatile so that readers on other threads see current values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SchemeEditor.CoreS3Emu {
    // Стресс-тест сохранённой схемы: каждый режим — отдельный прогон стенда в своём процессе,
    // по нескольку сразу. Итог — текстовый отчёт в папке набора.
    public sealed class StressTest {
        /// <summary>
        /// One bench run: its inputs, and after RunCase its grade; only the worker that runs the
        /// case writes Level, Summary and Issues.
        /// </summary>
        public sealed class Case {
            public string Name;
            public double Seconds = 20;
            /// <summary>
            /// Semicolon-separated "time:command" entries passed to the bench through
            /// SCHEMEEDITOR_EMU_SCRIPT; empty means no scripted input.
            /// </summary>
            public string Script = "";
            /// <summary>
            /// Appended unchanged to the end of the bench command line.
            /// </summary>
            public string Args = "";
            // Если задано, в прогоне подменяется напряжение модуля питания на схеме: "5.25V"/"4.75V"
            // /"4.4V" гоняют края допуска USB и длинный кабель, "4.2V"/"3.4V"/"3.1V" — полную,
            // разряженную и почти севшую батарею.
            public string SupplySymbol = "";
            /// <summary>
            /// When set, RunCase removes every voltage token from the value attribute of the
            /// SupplySymbol element and appends this value; when empty, the design is used as it
            /// is.
            /// </summary>
            public string Supply = "";
            /// <summary>
            /// When true, the device's "E," lines are still listed but do not raise Level.
            /// </summary>
            public bool DeviceErrorsExpected;
            // 0 чисто, 1 есть предупреждения, 2 есть ошибки, -1 ещё не прогоняли.
            public int Level = -1;
            // Одна короткая строка для итога: что прошивка показала про себя.
            public string Summary = "";
            /// <summary>
            /// Protocol lines and distinct device error lines, in the order they were found.
            /// </summary>
            public readonly List<string> Issues = new List<string>();
        }

        /// <summary>
        /// Rebuilt on each Start; index + 1 is both the case's subfolder name and its number in the
        /// report.
        /// </summary>
        public readonly List<Case> Cases = new List<Case>();
        public volatile string Status = "";
        public volatile bool Active;
        /// <summary>
        /// Named with a timestamp down to the second, so successive runs never write into the same
        /// folder.
        /// </summary>
        public string Folder = "";
        /// <summary>
        /// Stays empty until Run has written the report.
        /// </summary>
        public string ReportPath = "";

        // Сколько прогонов стенда идут одновременно.
        const int Parallel = 3;

        /// <summary>
        /// Returns at once; it does nothing while a run is Active or when there is no emulator.
        /// </summary>
        public void Start(EmulatedCoreS3 emu) {
            if (Active || emu == null) return;
            if (string.IsNullOrEmpty(emu.SchemePath) || !File.Exists(emu.SchemePath)) {
                Status = "Схема ещё не сохранена в файл — сохраните её, стресс-тест гоняет сохранённую схему.";
                return;
            }
            // Set before Task.Run, so a later Start call stops at the first check until the task
            // clears it.
            Active = true;
            Cases.Clear();
            Cases.AddRange(Build(emu));
            Folder = Path.Combine(emu.DataDir, "Стресс-тест", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
            ReportPath = "";
            Status = "Стресс-тест: готовлю " + Cases.Count.ToString() + " прогонов…";
            // Taken into locals here, so the background task works from the values as they were at
            // start.
            string scheme = emu.SchemePath, firmware = emu.FirmwarePath ?? "";
            string des = emu.Designator.Length > 0 ? emu.Designator : "CoreS3";
            Task.Run(delegate {
                // Any exception from Run goes into Status, and finally clears Active even when Run
                // fails.
                try { Run(scheme, firmware, des); }
                catch (Exception ex) { Status = "Стресс-тест сорвался: " + ex.Message; }
                finally { Active = false; }
            });
        }

        /// <summary>
        /// Collects the distinct GPIOs of wired buttons (only when ButtonsReady), then builds the
        /// scripts; the supply cases depend on which supply symbols appear in the design file.
        /// </summary>
        static List<Case> Build(EmulatedCoreS3 emu) {
            List<int> gpios = new List<int>();
            if (emu.ButtonsReady) {
                foreach (EmulatedCoreS3.WiredButton button in emu.Buttons) {
                    if (!gpios.Contains(button.Pin.Gpio)) gpios.Add(button.Pin.Gpio);
                }
            }

            StringBuilder full = new StringBuilder("1:WIFI,ON;2:VOL,100;3:S,880,5000");
            // Adds V,5000,255 at t = 3, 8, 13, 18, 23 and 28, six entries in all; each button is
            // held for 12 s from 4 s.
            for (int t = 3; t < 30; t += 5) full.Append(";" + t.ToString() + ":V,5000,255");
            foreach (int gpio in gpios) full.Append(";4:press " + gpio.ToString() + " 12");
            string fullScript = full.ToString();

            // Кнопки: сначала каждая долго по очереди, потом все вместе, потом частый дребезг.
            StringBuilder presses = new StringBuilder();
            // Example with buttons on GPIO 1 and 2: long presses at 2 and 11 s, at = 20; both
            // together at 20 for 6 s, at = 27; 40 taps from 27 to 32.85 s; V at 34; pressesEnd =
            // 38.
            double at = 2;
            foreach (int gpio in gpios) {
                presses.Append(";" + F(at) + ":press " + gpio.ToString() + " 8");
                at += 9;
            }
            foreach (int gpio in gpios) presses.Append(";" + F(at) + ":press " + gpio.ToString() + " 6");
            at += 7;
            // The Count > 0 guard skips the taps when there are no buttons and keeps the modulo
            // from dividing by zero.
            for (int i = 0; i < 40 && gpios.Count > 0; i++) {
                presses.Append(";" + F(at + i * 0.15) + ":press " + gpios[i % gpios.Count].ToString() + " 0.05");
            }
            presses.Append(";" + F(at + 7) + ":V,3000,255");
            // With no buttons, at is 9, V runs at 16 and pressesEnd is 20, so Seconds stays 20.
            double pressesEnd = at + 11;

            // Malformed, out-of-range, repeated and oversized commands, including one
            // 3000-character token.
            string garbage = "1:WIFI,ON;2:" + new string('X', 3000) + ";3:VP,20,3000,10,255;4:S,6000,5000;5:SND,9,999;6:TIME,0;7:DEL,nofile.csv;8:LIST;9:CFG,999,999,999,999,999,999,999,999;10:NIGHT,1;11:NIGHT,1;12:NIGHT,0;13:NIGHT,0;14:,,,,;15:VOL,-50;16:V,-1,-1;17:VP,0,0,0,0;18:PING";

            List<Case> cases = new List<Case>();
            cases.Add(new Case() { Name = "Обычная работа", Seconds = 20 });
            cases.Add(new Case() { Name = "Всё сразу на полную (мотор, звук, Wi-Fi, кнопки, электроды на коже)", Script = fullScript, Args = "--touch 300k" });
            cases.Add(new Case() {
                Name = gpios.Count > 0 ? "Кнопки: долгие нажатия, все вместе, дребезг" : "Кнопки (на схеме кнопок нет — только мотор)",
                Script = presses.ToString().TrimStart(new char[] { ';' }),
                Seconds = Math.Max(20, pressesEnd),
            });

            string schemeText = File.ReadAllText(emu.SchemePath, Encoding.UTF8);
            // Each USB module present in the design adds three cases, and a match needs the exact
            // text symbol="…".
            foreach (string usb in new string[] { "mod-usb-adapter", "mod-powerbank" }) {
                if (!schemeText.Contains("symbol=\"" + usb + "\"")) continue;
                cases.Add(new Case() { Name = "USB на верхнем краю, 5,25 В, всё на полную", SupplySymbol = usb, Supply = "5.25V", Script = fullScript, Args = "--touch 300k" });
                cases.Add(new Case() { Name = "USB на нижнем краю, 4,75 В, всё на полную", SupplySymbol = usb, Supply = "4.75V", Script = fullScript, Args = "--touch 300k" });
                cases.Add(new Case() { Name = "Плохой длинный кабель USB, 4,4 В, всё на полную", SupplySymbol = usb, Supply = "4.4V", Script = fullScript, Args = "--touch 300k" });
            }
            if (schemeText.Contains("symbol=\"mod-m5-bottom3\"")) {
                cases.Add(new Case() { Name = "Батарея полная, 4,2 В, всё на полную", SupplySymbol = "mod-m5-bottom3", Supply = "4.2V", Script = fullScript, Args = "--touch 300k" });
                cases.Add(new Case() { Name = "Батарея разряжена, 3,4 В, всё на полную", SupplySymbol = "mod-m5-bottom3", Supply = "3.4V", Script = fullScript, Args = "--touch 300k" });
                cases.Add(new Case() { Name = "Батарея на исходе, 3,1 В, всё на полную", SupplySymbol = "mod-m5-bottom3", Supply = "3.1V", Script = fullScript, Args = "--touch 300k" });
            }
            cases.Add(new Case() { Name = "Жара 45 °C, всё на полную", Script = fullScript, Args = "--temp 45" });
            cases.Add(new Case() { Name = "Холод 0 °C, всё на полную", Script = fullScript, Args = "--temp 0" });
            // The longest case, and the only one in which device errors do not become warnings.
            cases.Add(new Case() { Name = "Мусор и крайние значения в порт прибора", Script = garbage, Seconds = 22, DeviceErrorsExpected = true });
            return cases;
        }

        /// <summary>
        /// Invariant culture always gives a dot as the decimal separator; "0.##" keeps at most two
        /// decimals, so 32.85 gives "32.85" and 20 gives "20".
        /// </summary>
        static string F(double v) {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        void Run(string scheme, string firmware, string des) {
            Directory.CreateDirectory(Folder);
            if (firmware.Length > 0) {
                Status = "Стресс-тест: беру готовую прошивку…";
                string error;
                // Stops the run only when Build returns null and also sets an error; a null result
                // with no error goes on.
                if (FirmwareBuilder.Build(firmware, delegate(string s) { Status = "Стресс-тест: прошивка — " + s; }, out error) == null && error != null) {
                    Status = "Стресс-тест не начат: " + error;
                    return;
                }
            }
            string text = File.ReadAllText(scheme, Encoding.UTF8);
            if (firmware.Length > 0) {
                // Puts the XML-escaped firmware path into every Прошивка field, and all cases
                // start from this text.
                text = Regex.Replace(text, "(<field name=\"Прошивка\">)[^<]*(</field>)",
                    delegate(Match m) { return m.Groups[1].Value + SecurityElement.Escape(firmware) + m.Groups[2].Value; });
            }
            // The bench is this same executable started with --bench.
            string exe = Process.GetCurrentProcess().MainModule.FileName;
            int done = 0;
            using (SemaphoreSlim gate = new SemaphoreSlim(Parallel)) {
                List<Task> runs = new List<Task>();
                for (int i = 0; i < Cases.Count; i++) {
                    // Declared inside the loop so that each delegate captures its own case and
                    // folder.
                    Case c = Cases[i];
                    string dir = Path.Combine(Folder, (i + 1).ToString());
                    // Waiting before the task starts blocks this loop while three runs are in
                    // progress; the slot is freed in finally, so failed cases release it too.
                    gate.Wait();
                    runs.Add(Task.Run(delegate {
                        // Cases holds distinct objects, so this number equals i + 1 and the name
                        // is unique to each case, including the work folder that RunCase deletes.
                        string name = Path.GetFileNameWithoutExtension(scheme) + " · стресс " + (Cases.IndexOf(c) + 1).ToString();
                        try { RunCase(c, dir, name, text, exe, des, firmware.Length > 0); }
                        catch (Exception ex) {
                            // Any exception from RunCase counts as an error for that case only;
                            // the other runs go on.
                            c.Level = 2;
                            c.Summary = "прогон сорвался: " + ex.Message;
                        }
                        finally {
                            gate.Release();
                            // Interlocked because several workers can finish at once.
                            Status = "Стресс-тест: прогнано " + Interlocked.Increment(ref done).ToString() + " из " + Cases.Count.ToString() + "…";
                        }
                    }));
                }
                // Every Level is final before the report and the counts are made.
                Task.WaitAll(runs.ToArray());
            }
            ReportPath = Path.Combine(Folder, "Итог стресс-теста.txt");
            // UTF8Encoding(true) writes a byte-order mark.
            File.WriteAllText(ReportPath, Report(scheme), new UTF8Encoding(true));
            int errors = 0, warnings = 0;
            foreach (Case c in Cases) {
                if (c.Level >= 2) errors++;
                else if (c.Level == 1) warnings++;
            }
            Status = errors == 0 && warnings == 0
                ? "Стресс-тест закончен: все " + Cases.Count.ToString() + " режимов чисто."
                : "Стресс-тест закончен: с ошибками " + errors.ToString() + ", с предупреждениями " + warnings.ToString() + " из " + Cases.Count.ToString() + " режимов.";
        }

        /// <summary>
        /// Checks in order (timeout, missing protocol, bench failure, halted calculation), each of
        /// which returns with Level 2; otherwise it grades the protocol, the log and the USB
        /// output.
        /// </summary>
        static void RunCase(Case c, string dir, string name, string scheme, string exe, string des, bool firmwareExpected) {
            Directory.CreateDirectory(dir);
            if (c.Supply.Length > 0) {
                // The lazy [^>]*? finds the value attribute inside the same tag; the inner pattern
                // strips tokens such as "5V" or "4,75 V". Example: "USB 5V" with Supply "4.4V"
                // gives "USB 4.4V".
                scheme = Regex.Replace(scheme, "(symbol=\"" + c.SupplySymbol + "\"[^>]*?value=\")([^\"]*)(\")", delegate(Match m) {
                    string rest = Regex.Replace(m.Groups[2].Value, "\\b\\d+(?:[.,]\\d+)?\\s*V\\b", "").Trim();
                    return m.Groups[1].Value + (rest + " " + c.Supply).Trim() + m.Groups[3].Value;
                });
            }
            string schemeFile = Path.Combine(dir, name + ".esch");
            string protocolFile = Path.Combine(dir, "протокол.txt");
            File.WriteAllText(schemeFile, scheme, new UTF8Encoding(true));
            // Paths are quoted because the folder and case names contain spaces.
            ProcessStartInfo info = new ProcessStartInfo(exe, "--bench \"" + schemeFile + "\" --time " + F(c.Seconds) + " --out \"" + protocolFile + "\" " + c.Args) {
                UseShellExecute = false, CreateNoWindow = true,
            };
            // The dump folder is where RunCase looks for the log and USB files.
            info.EnvironmentVariables[HeadlessDump.EnvVar] = dir;
            info.EnvironmentVariables["SCHEMEEDITOR_EMU_SCRIPT"] = c.Script;
            try {
                using (Process bench = Process.Start(info)) {
                    // 240000 ms is 4 minutes; an error from Kill is ignored, and the case is
                    // marked as an error.
                    if (!bench.WaitForExit(240000)) {
                        try { bench.Kill(); } catch { }
                        c.Level = 2;
                        c.Summary = "стенд не уложился в 4 минуты — прогон остановлен";
                        return;
                    }
                }
            } finally {
                // Рабочая папка стенда для этого прогона больше не нужна.
                string work = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SchemeEditor", "CoreS3Emu", name + " — " + des);
                // In finally, so it also runs after a timeout or a failed start; deletion errors
                // are ignored.
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
            }
            if (!File.Exists(protocolFile)) {
                c.Level = 2;
                c.Summary = "стенд не написал протокол";
                return;
            }
            string protocol = File.ReadAllText(protocolFile, Encoding.UTF8);
            if (protocol.StartsWith("Сбой стенда", StringComparison.Ordinal)) {
                c.Level = 2;
                // Only the first line of the protocol becomes the summary.
                c.Summary = protocol.Split(new char[] { '\n' })[0];
                return;
            }
            int stopped = protocol.IndexOf("РАСЧЁТ ОСТАНОВЛЕН", StringComparison.Ordinal);
            if (stopped >= 0) {
                c.Level = 2;
                // The summary takes the text from the marker to the end of its line.
                c.Summary = "стенд не смог посчитать схему: " + protocol.Substring(stopped).Split(new char[] { '\n' })[0].Trim();
                return;
            }
            int timed = protocol.IndexOf("Режим: работа во времени", StringComparison.Ordinal);
            // Grades only the time section when it exists, otherwise the whole protocol; reading
            // stops at the first line that starts with ДЕТАЛИ.
            string section = timed >= 0 ? protocol.Substring(timed) : protocol;
            int level = 0;
            string output = "";
            foreach (string raw in section.Split(new char[] { '\n' })) {
                string line = raw.Trim();
                if (line.StartsWith("ДЕТАЛИ", StringComparison.Ordinal)) break;
                if (line.StartsWith("Ошибка:", StringComparison.Ordinal)) {
                    level = 2;
                    c.Issues.Add(line);
                } else if (line.StartsWith("Внимание:", StringComparison.Ordinal)) {
                    level = Math.Max(level, 1);
                    c.Issues.Add(line);
                } else if (line.StartsWith("К сведению:", StringComparison.Ordinal) && line.Contains("отдаёт")) {
                    // Substring(11) drops the 11-character "К сведению:" prefix; when several
                    // lines match, the last one wins.
                    output = line.Substring(11).Trim();
                } else if (line.StartsWith("К сведению:", StringComparison.Ordinal)) {
                    c.Issues.Add(line);
                }
            }
            string logFile = Path.Combine(dir, des + ".log.txt");
            string usbFile = Path.Combine(dir, des + ".usb.txt");
            string firmwareState = "";
            if (File.Exists(logFile)) {
                string[] log = File.ReadAllLines(logFile, Encoding.UTF8);
                string last = log.Length != 0 ? log[log.Length - 1] : "";
                // The last log line must start with "состояние: работает"; an empty log gives ""
                // and so an error.
                bool works = last.StartsWith("состояние: работает", StringComparison.Ordinal);
                firmwareState = works ? "прошивка работает до конца" : "прошивка: " + last;
                if (!works) level = 2;
            } else if (firmwareExpected) {
                firmwareState = "прошивка не запускалась";
                level = 2;
            }
            if (File.Exists(usbFile)) {
                HashSet<string> seen = new HashSet<string>();
                foreach (string line in File.ReadAllLines(usbFile, Encoding.UTF8)) {
                    // Takes only lines that start with "E,"; HashSet.Add returns false for a
                    // repeated line, so each text is listed once. Math.Max never lowers an earlier
                    // error.
                    if (!line.StartsWith("E,", StringComparison.Ordinal) || !seen.Add(line)) continue;
                    c.Issues.Add("Прибор сообщил: " + line);
                    if (!c.DeviceErrorsExpected) level = Math.Max(level, 1);
                }
            }
            // Level and Summary are set together only here, after all sources have been read.
            c.Level = level;
            c.Summary = (firmwareState.Length > 0 ? firmwareState : "прибор без прошивки") + (output.Length > 0 ? "; " + output : "");
        }

        /// <summary>
        /// One block per case in Cases order, with its mark, name, summary and issues.
        /// </summary>
        string Report(string scheme) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("СТРЕСС-ТЕСТ СХЕМЫ «" + Path.GetFileNameWithoutExtension(scheme) + "» — " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            sb.AppendLine("Каждый режим — отдельный прогон стенда; протоколы, снимки экрана и вывод прибора — в папках 1, 2, 3… рядом.");
            sb.AppendLine();
            for (int i = 0; i < Cases.Count; i++) {
                Case c = Cases[i];
                sb.AppendLine((i + 1).ToString() + ". " + Mark(c.Level) + " " + c.Name);
                sb.AppendLine("   " + c.Summary);
                foreach (string issue in c.Issues) sb.AppendLine("   · " + issue);
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// -1 (not yet run) gives "…", 0 gives ✓, 1 gives ⚠, and 2 or more gives ✗.
        /// </summary>
        public static string Mark(int level) {
            if (level < 0) return "…";
            if (level == 0) return "✓";
            if (level == 1) return "⚠";
            return "✗";
        }
    }
}
