/*
 * Picks the firmware for a bench board and builds it, then models each chip pin electrically. Pick
 * reads the board's «Прошивка» field. If the field is empty, it takes the newest item from the
 * firmware folder, found through FolderItems and LastChange. Every reason for its choice goes into
 * the model's notes. SketchFolder tells a sketch from a ready image, and BuildCached compiles a
 * sketch once per source hash and fqbn into a shared cache, with a named mutex so that parallel
 * benches wait rather than build twice. EmuPin is a three-branch element (pin, supply, ground)
 * whose currents follow the mode set by the sketch and the chip's EmuPinProfile; Sense reads logic
 * levels with hysteresis, and Check turns the solved step into bench issues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SchemeEditor.Model;

namespace SchemeEditor.Sim.Emu
{
    // Общее для прошиваемых плат стенда: папка прошивок, выбор файла/папки, разбор
    // поля прошивки и компиляция скетча arduino-cli через общий кэш с отводом от гонки двух процессов,
    // сборка которых делит одно имя build-папки. То, что различает платы, задаёт сама плата через Request.
    public static class EmuFirmware
    {
        /// <summary>
        /// Reads BenchPlugins.Folder on every access; nothing is cached here.
        /// </summary>
        public static string PluginsFolder
        {
            get { return BenchPlugins.Folder; }
        }

        // Папка есть всегда, даже пустая — иначе первый шаг стенда «положите прошивку в <папку>»
        // отсылал бы человека к несуществующему месту.
        public static void EnsureFolder(string folder, string note)
        {
            // Any failure, such as no write access, is swallowed, so a missing folder only weakens
            // the hint and never stops the bench. The note file is written only once, with a UTF-8
            // BOM; an existing marker is never overwritten, and an empty note creates just the
            // folder.
            try
            {
                Directory.CreateDirectory(folder);
                string marker = Path.Combine(folder, "ЧТО СЮДА КЛАСТЬ.txt");
                if (!File.Exists(marker) && !string.IsNullOrEmpty(note))
                    File.WriteAllText(marker, note, new UTF8Encoding(true));
            }
            catch { }
        }

        // Прошивки в папке: отдельная папка со скетчем (где есть .ino или файл с расширением из dirExts) и файлы с указанными расширениями.
        public static List<string> FolderItems(string folder, string[] exts, string[] dirExts)
        {
            // Subfolders come first, then loose files, each in the order Directory returns them. A
            // missing folder gives an empty list, and only the top level is scanned, so a sketch
            // nested deeper is not found.
            List<string> items = new List<string>();
            if (!Directory.Exists(folder)) return items;
            foreach (string d in Directory.GetDirectories(folder))
            {
                bool sketch = Directory.GetFiles(d, "*.ino").Length > 0;
                // dirExts widens what marks a sketch folder beyond .ino; with null, only .ino
                // counts.
                if (!sketch && dirExts != null)
                    foreach (string ext in dirExts)
                        if (Directory.GetFiles(d, "*" + ext).Length > 0) sketch = true;
                if (sketch) items.Add(d);
            }
            // Null exts adds no loose files; each extension becomes the pattern "*" + ext, so
            // ".hex" searches "*.hex".
            foreach (string ext in exts ?? new string[0]) items.AddRange(Directory.GetFiles(folder, "*" + ext));
            return items;
        }

        // Свежесть записи в папке — самая новая дата у её файлов: может обновиться один файл скетча,
        // и по дате самой папки это было бы не видно.
        public static DateTime LastChange(string path)
        {
            // For a file, or for a path that is not a folder, this is simply its own write time.
            if (!Directory.Exists(path)) return File.GetLastWriteTimeUtc(path);
            // Starts from the folder's own time and takes the maximum over its top-level files;
            // subfolders are not looked into.
            DateTime last = Directory.GetLastWriteTimeUtc(path);
            foreach (string f in Directory.GetFiles(path))
            {
                DateTime t = File.GetLastWriteTimeUtc(f);
                if (t > last) last = t;
            }
            return last;
        }

        public static string SchemeFolder(PartBuild b)
        {
            // With an unsaved scheme, relative paths fall back to the process working directory.
            string f = SchemePath(b);
            return string.IsNullOrEmpty(f) ? Environment.CurrentDirectory : Path.GetDirectoryName(f);
        }

        public static string SchemePath(PartBuild b)
        {
            // Returns an empty string, never null, when there is no design, document or file path,
            // so callers can test Length.
            return b.Model.Design != null && b.Model.Design.Document != null ? b.Model.Design.Document.FilePath ?? "" : "";
        }

        // Путь из параметра: возможно с переменными окружения и в кавычках. Голое имя ищется в папке прошивок,
        // в том числе с расширениями tryExts; не нашлось — путь от папки схемы.
        public static string Resolve(string field, PartBuild b, string folder, string[] tryExts)
        {
            // Surrounding spaces and quotes are stripped before %VAR% expansion; a rooted result
            // is only normalised and not checked for existence.
            string p = Environment.ExpandEnvironmentVariables((field ?? "").Trim().Trim('"'));
            if (Path.IsPathRooted(p)) return Path.GetFullPath(p);
            // The bare name is tried first, then the name plus each of tryExts in order: "blink"
            // with tryExts {".hex"} tries folder\blink, then folder\blink.hex. The first existing
            // file or folder wins.
            List<string> names = new List<string> { p };
            if (tryExts != null) foreach (string ext in tryExts) names.Add(p + ext);
            foreach (string name in names)
            {
                string c = Path.Combine(folder, name);
                if (Directory.Exists(c) || File.Exists(c)) return Path.GetFullPath(c);
            }
            return Path.GetFullPath(Path.Combine(SchemeFolder(b), p)); // как было — пусть упадёт с внятным «нет файла», а не молча исчезнет
        }

        // Что прошить: поле «Прошивка» главнее папки; без поля — самая свежая прошивка из папки,
        // если это разрешает Request.FolderFallback.
        public static string Pick(PartBuild b, Request r)
        {
            // A non-empty field always wins, even when it points nowhere; in that case the folder
            // is consulted only for the same file name, never for the newest item.
            string field = b.Field("Прошивка").Trim();
            if (field.Length == 0)
            {
                // r.Items replaces folder scanning. Otherwise TryExts serve as loose-file
                // extensions, and only .ino marks a sketch folder.
                List<string> items = r.Items != null ? r.Items() : FolderItems(r.Folder, r.TryExts, null);
                // With FolderFallback off, the folder is ignored even when it holds items, and the
                // same "no firmware" note is added.
                if (!r.FolderFallback || items.Count == 0)
                {
                    b.Model.Notes.Add(b.Des + ": прошивки нет — задайте поле «Прошивка» или положите " + r.Kinds + " в " + r.Folder + r.Suffix + ".");
                    return null;
                }
                // Newest by LastChange, so a sketch folder with one freshly edited file beats an
                // older image. Ties keep list order, because OrderByDescending is stable.
                string file = items.OrderByDescending(LastChange).First();
                if (items.Count > 1)
                    b.Model.Notes.Add(b.Des + ": в папке прошивок их " + items.Count + ", взята самая свежая — «" + Path.GetFileName(file) + "»; другую задайте полем «Прошивка».");
                return file;
            }

            string path = Resolve(field, b, r.Folder, r.TryExts);
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                // Чаще всего схему принесли из другого места, с другим путём — то же имя ищется в папке прошивок
                string alt = Path.Combine(r.Folder, Path.GetFileName(path.TrimEnd('\\', '/')));
                // TrimEnd drops a trailing slash so that GetFileName returns the last folder name:
                // a path ending in ...\blink\ gives "blink".
                if (Directory.Exists(alt) || File.Exists(alt))
                {
                    b.Model.Notes.Add(b.Des + ": прошивки по пути «" + field + "» нет — взята одноимённая из папки прошивок.");
                    return alt;
                }
                // Returns null after the note; the note carries both the field as typed and the
                // resolved full path.
                b.Model.Notes.Add(b.Des + ": прошивка «" + field + "» не найдена (" + path + ")" + r.Suffix + ".");
                return null;
            }
            return path;
        }

        // Папка данных этой схемы для одной платы — у каждой платы своя.
        public static string DataDir(PartBuild b, string module)
        {
            // The folder name is the scheme file name plus the board designator, so two boards in
            // one scheme never share a data folder.
            string f = SchemePath(b);
            string scheme = f.Length > 0 ? Path.GetFileNameWithoutExtension(f) : "без имени";
            // Characters illegal in file names become '_' so that the scheme name can serve as a
            // single path component.
            foreach (char c in Path.GetInvalidFileNameChars()) scheme = scheme.Replace(c, '_');
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SchemeEditor", module, scheme + " — " + b.Des);
        }

        // Имя цепи узла: класс цепи, иначе её имя; автоимя «N$…» ничего не говорит — тогда пусто.
        public static string NetTitle(PartBuild b, int node)
        {
            // Node 0 and out-of-range node numbers give an empty title instead of throwing.
            DesignNet n = node > 0 && node < b.Model.NetOfNode.Count ? b.Model.NetOfNode[node] : null;
            if (n == null) return "";
            // NetClass takes priority over Name; a net named "N$12" with no class gives "".
            return !string.IsNullOrEmpty(n.NetClass) ? n.NetClass : (n.Name.StartsWith("N$") ? "" : n.Name);
        }

        // Папка скетча: «прошивка» указывает либо на папку скетча, либо прямо на .ino.
        public static string SketchFolder(string path)
        {
            if (Directory.Exists(path)) return path;                                        // папка скетча
            // The extension test ignores case, so "Blink.INO" also counts. Any other existing file
            // is a ready image and yields null, as does a missing path.
            if (File.Exists(path) && path.EndsWith(".ino", StringComparison.OrdinalIgnoreCase)) return Path.GetDirectoryName(path);
            return null;                                                                    // готовый образ, не скетч
        }

        // Отпечаток скетча для кэша сборки: все .ino/.h/.hpp/.cpp/.c папки и префикс — то, от чего скетч
        // зависит снаружи (для сборки — fqbn платы). Первые 8 байт SHA-1 — имя папки.
        public static string SketchKey(string sketch, string prefix, string suffix)
        {
            // File names and contents are hashed together, so renaming a file also changes the
            // key. Files are sorted ordinally so the key does not depend on enumeration order, and
            // only the top level of the sketch folder is read.
            using (SHA1 sha = SHA1.Create())
            {
                StringBuilder all = new StringBuilder(prefix ?? "");
                foreach (string f in Directory.GetFiles(sketch).Where(f => f.EndsWith(".ino", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".h", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".hpp", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".cpp", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".c", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.Ordinal))
                    all.Append(Path.GetFileName(f)).Append('\n').Append(File.ReadAllText(f)).Append('\n');
                all.Append(suffix ?? "");
                // Only the first 8 of the 20 hash bytes are kept, giving a 16-character lowercase
                // hex folder name.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(all.ToString())), 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }

        // Старые сборки не копят место: остаются keep последних и папка test.
        public static void Prune(string cache, int keep)
        {
            try
            {
                // Builds are ordered newest first by write time; the first keep survive and the
                // rest are deleted recursively, so keep = 3 with five builds removes the two
                // oldest. A folder that fails to delete, and a missing cache folder, are ignored.
                foreach (DirectoryInfo d in new DirectoryInfo(cache).GetDirectories().Where(d => d.Name != "test").OrderByDescending(d => d.LastWriteTimeUtc).Skip(keep))
                    try { d.Delete(true); } catch { }
            }
            catch { }
        }

        // Сборка (или готовый образ) прошивки с общим кэшем: тот же скетч под ту же плату не собирается второй раз.
        // Параллельные стенды делят одно имя build-папки — отвод через mutex: кто собрал первым, остальные его
        // образ подберут. readyPattern — готовый образ вместо arduino-cli; outputSuffix — какой файл в build-папке.
        public static string BuildCached(string sketch, string fqbn, string cacheDir, string outputSuffix, string readyPattern, string mutexName, int timeoutMs, Action<string> progress, out string error)
        {
            error = null;
            // Without arduino-cli nothing can be compiled, so a ready image matching readyPattern
            // is searched anywhere under the sketch folder. Files ending .with_bootloader.hex are
            // skipped, and the newest remaining one wins.
            if (!EmuTools.HasArduinoCli)
            {
                string ready = string.IsNullOrEmpty(readyPattern) ? null : Directory.GetFiles(sketch, readyPattern, SearchOption.AllDirectories).Where(f => !f.EndsWith(".with_bootloader.hex", StringComparison.OrdinalIgnoreCase)).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                if (ready != null) return ready;
                error = "нет arduino-cli — положите готовый образ (" + readyPattern + ") или поставьте arduino-cli (см. справку «Прошивки для стенда»)";
                return null;
            }

            // fqbn is part of the key, so one sketch built for two boards gets two cache folders.
            // Any change to a source file yields a new folder, and old folders stay until Prune.
            string key = SketchKey(sketch, fqbn + "\n", null);
            string dir = Path.Combine(cacheDir, key);
            string sketchName = Path.GetFileName(sketch.TrimEnd('\\', '/'));
            // The expected output is build\<sketch folder name><outputSuffix>: folder "blink" with
            // ".ino.hex" gives build\blink.ino.hex. The existence of this file alone counts as a
            // finished build.
            string output = Path.Combine(dir, "build", sketchName + outputSuffix);
            // Fast path without the mutex: a finished image is reused as it is.
            if (File.Exists(output)) return output;

            // A named mutex is system-wide, so benches in other processes wait here too. WaitOne
            // has no timeout, so one long build holds every waiter that uses the same name.
            using (Mutex gate = new Mutex(false, mutexName))
            {
                try { gate.WaitOne(); } catch (AbandonedMutexException) { }  // прежний владелец бросил mutex — он всё равно наш
                try
                {
                    if (File.Exists(output)) return output;                  // собрал другой, пока мы стояли в очереди
                    Directory.CreateDirectory(dir);
                    if (progress != null) progress("сборка скетча arduino-cli (" + fqbn + ")…");
                    // CompileSketch returns the whole log, errors included. Success is judged only
                    // by the output file appearing, not by any exit code.
                    string log = EmuTools.CompileSketch(sketch, fqbn, Path.Combine(dir, "build"), timeoutMs, progress);
                    // The log is kept beside the build and overwritten on every attempt.
                    File.WriteAllText(Path.Combine(dir, "build.log"), log, new UTF8Encoding(false));
                    // Only the first 10 error lines go into the message. The failed folder stays,
                    // but it has no image, so the next call compiles again.
                    if (!File.Exists(output)) { error = "скетч не собрался:\n" + EmuTools.ErrorLines(log, 10); return null; }
                    return output;
                }
                finally { gate.ReleaseMutex(); }
            }
        }

        // Всё, что отличает плату от платы: мешок файлов, откуда черпать, и расширения для поля «Прошивка».
        // Остальное — общее: голое имя в папке прошивок, кэш сборки скетча.
        public sealed class Request
        {
            public string Folder;                                                 // папка со скетчами и прошивками
            public Func<List<string>> Items;                                      // если мешок шире папки (спецфайл эмулятора рядом с нужным хексом)
            public string[] TryExts = new string[0];                              // с каким расширением искать голое имя в Folder
            public bool FolderFallback = true;                                    // true — подхватить прошивку из папки и без поля «Прошивка»
            public string Kinds = "файл прошивки или папку скетча";               // что положить — для текста причины
            public string Suffix = "";                                            // хвост причины: «(.ino, …)»
        }
    }

    // Профиль вывода — всё, что различает чипы: удержание уровня на входе, сопротивление выхода и подтяжки,
    // предельные токи, пороги уровня и хвосты текстов тревог.
    public sealed class EmuPinProfile
    {
        public double Keeper;                                           // сопротивление удержания последнего выведенного уровня на входе, ом; 0 — вход не держит
        public double Rout = 30;                                        // выходное сопротивление вывода, ом — по нему считается ток
        public double Pull = 45e3;                                      // сопротивление подтяжки вывода, ом
        public double MaxSafe = 0.02;                                   // рабочий предел тока вывода, А — выше него предупреждение на панели «Стенд»
        public double AbsMax = 0.04;                                    // абсолютный максимум кристалла, ток выше него сжигает вывод
        public double Low = 0.25;                                       // уровень, который железо ещё видит как «ноль» (доля от питания)
        public double High = 0.75;                                      // уровень «единица»; между Low и High триггер не меняет ничего
        public double Mid = 0.5;                                         // граница первого определения состояния (уровень ещё не определён)
        public double Margin = 0.3;                                      // насколько напряжение на выводе может выйти за питание или землю, В
        public string FightText = " — выход упирается в чужой выход или в землю/питание; кристалл выдерживает до 40 мА, так вывод сгорит.";       // хвост тревоги о токе у предела кристалла — по чипу
        public string OverloadText = " — больше рабочих 20 мА.";                                                                                  // хвост предупреждения о токе выше рабочего — по чипу
        public string OverVoltText = " — кристалл не терпит напряжения выше питания.";                                                             // хвост тревоги о напряжении выше питания — по чипу

        /// <summary>
        /// Keeps the default resistances, limits and thresholds, and adds only a 20 MΩ keeper plus
        /// its own texts; EmuPin falls back to this profile when none is given.
        /// </summary>
        public static readonly EmuPinProfile Esp32S3 = new EmuPinProfile { Keeper = 20e6, FightText = " — выход упирается в чужой выход или в землю/питание; ESP32-S3 выдерживает до 40 мА, так вывод сгорит.", OverloadText = " — больше рабочих 20 мА для ESP32-S3.", OverVoltText = " — ESP32-S3 не терпит напряжения выше питания." };
        /// <summary>
        /// On a 5 V supply these thresholds read 0 below 1.5 V and 1 above 3.0 V, with a first
        /// decision at 2.25 V. There is no keeper, so inputs only leak, and the pin may go 0.5 V
        /// past supply or ground before an error.
        /// </summary>
        public static readonly EmuPinProfile Avr = new EmuPinProfile { Rout = 25, Pull = 35e3, Low = 0.3, High = 0.6, Mid = 0.45, Margin = 0.5, FightText = " — выход упирается в чужой выход или в землю/питание; вывод AVR выдерживает до 40 мА, так он сгорит.", OverloadText = " — больше рабочих 20 мА для вывода AVR.", OverVoltText = " — выше питания больше 0,5 В вывод AVR не выдерживает." };
    }

    // Вывод МК — режим-зависимый; режим и скважность ШИМ выставляет скетч, стенд считает ток вывода и
    // проверяет его на тревоги. Ветви элемента: 0 — вывод, 1 — питание МК, 2 — земля МК.
    public class EmuPin : BehavioralElement, IBenchSelfCheck
    {
        public readonly int Number;        // номер на символе (1..№ корпуса) — для текста предупреждений
        public readonly string Label;      // как на плате («GPIO5», «D2», «15») — в тексте предупреждений и в панели «Стенд»
        public readonly int Node;          // узел этого вывода
        public readonly int Rail;          // цепь питания этого МК
        public readonly int Gnd;           // общая земля (цепь ЗЕМЛЯ этого МК)
        public readonly EmuPinProfile Profile;   // то, что у чипа иное: сопротивление вывода, подтяжка, предел тока, пороги уровня
        public readonly string KeyPrefix;        // префикс ключей предупреждений — у каждого МК свой: панель «Стенд» одна на всю схему, несколько плат не перетирали бы предупреждения друг друга
        public EmuPinMode Mode;
        public double Duty;                 // 0..1 в режиме Pwm; в Output >0.5 трактуется как «1»
        public double PwmHz;                // частота ШИМ — только для надписи режима; 0 — не задана
        public bool Unsolved;               // решение на такой вывод не сходилось — ток не проверяется
        public string Title = "";           // по какой цепи стоит вывод — человеческое имя («3V3», «SDA»)
        public int Level = -1;             // 0/1 — уровень, который уже вернул Sense (-1 — ни разу); панель «Стенд» показывает то же, что скетч прочитает в digitalRead, а не сырое напряжение
        public int LastSent = -2;          // что ушло к прибору последним (-2 — ещё нет)
        int _held = -1;                    // что драйвер последний раз вывел (-1 — не выводил); держится и в Input
        public EmuPin(int number, string label, int node, int rail, int gnd, EmuPinProfile profile, string keyPrefix)
        {
            // A null profile falls back to Esp32S3, and a null keyPrefix to "emu".
            Number = number; Label = label; Node = node; Rail = rail; Gnd = gnd; Profile = profile ?? EmuPinProfile.Esp32S3; KeyPrefix = keyPrefix ?? "emu";
            // This branch order fixes v[0..2] and i[0..2] in Eval: 0 is the pin, 1 the supply, 2
            // the ground.
            Pins = new[] { node, rail, gnd };
        }
        /// <summary>
        /// These modes source or sink current through Rout; all other modes are inputs with a pull,
        /// a keeper or leakage only.
        /// </summary>
        public bool Drives { get { return Mode == EmuPinMode.Output || Mode == EmuPinMode.Pwm || Mode == EmuPinMode.UartTx || Mode == EmuPinMode.Peripheral; } }
        protected override void Eval(SimContext c, double[] v, double[] i)
        {
            // vs is the supply voltage and vp the pin voltage, both measured against the chip's
            // ground.
            double vs = v[1] - v[2], vp = v[0] - v[2];
            // Only plain Output records the level; PWM, UART-TX and peripheral output leave the
            // last held level unchanged.
            if (Drives && Mode == EmuPinMode.Output) _held = Duty > 0.5 ? 1 : 0;   // запомнить уровень для удержания на входе
            if (Drives)
            {
                // UART-TX отдаёт полный уровень питания через тот же Rout
                double s = ((Mode == EmuPinMode.UartTx ? 1.0 : Duty) * Math.Max(0, vs) - vp) / Profile.Rout;
                // Current into the net is (target − vp)/Rout, where target is Duty·vs, or the full
                // vs for UART-TX. An output at 1 on 3.3 V shorted to ground with Rout 30 gives
                // 0.11 A before this limit.
                s = Smooth.Limit(s, Profile.AbsMax, 0.05);                // ток ограничен пределом кристалла
                double q = Smooth.Pos(s, 1e-8);                           // из питания — только положительная часть, остальное в землю
                // The three branch currents always sum to zero. A sourcing pin draws the positive
                // part from the supply; when s < 0 the pin sinks, and the current entering at the
                // pin leaves through ground.
                i[0] = -s; i[1] = +q; i[2] = s - q;
                return;
            }

            if (Mode == EmuPinMode.PullUp || Mode == EmuPinMode.UartRx)
            {
                _held = -1;                                               // не драйвер — удерживать нечего
                // UART-RX — только подтяжка к питанию
                double x = (vs - vp) / Profile.Pull;
                // Pull-up current (vs − vp)/Pull flows from the supply into the net: 3.3 V with
                // the pin at 0 V and Pull 45e3 gives about 73 µA.
                i[0] = -x; i[1] = x; i[2] = 0;
                return;
            }

            if (Mode == EmuPinMode.PullDown)
            {
                _held = -1;
                i[0] = vp / Profile.Pull; i[1] = 0; i[2] = -i[0];         // подтяжка к земле
                return;
            }

            // The keeper acts only on a plain input whose last driven level is known, and only
            // when the profile sets Keeper above 0.
            if (Mode == EmuPinMode.Input && _held >= 0 && Profile.Keeper > 0)
            {
                // вход держит последний выведенный уровень через Keeper; из питания — только положительная часть
                double x = (_held * Math.Max(0.0, vs) - vp) / Profile.Keeper;
                // With held 1, vs 3.3 V, vp 0 and Keeper 20e6, x is 165 nA pulling the pin up.
                // With held 0, x is negative, the supply share is 0, and the current goes to
                // ground.
                double keeper = Math.Max(0.0, x);
                // плюс слабая утечка, чтобы узел не плавал
                i[0] = -x + vp * 1e-9; i[1] = keeper; i[2] = x - keeper - vp * 1e-9;
            }
            else
            {
                if (Mode != EmuPinMode.Input) _held = -1;                 // в прочих режимах удерживать нечего
                i[0] = vp * 1e-9; i[1] = 0; i[2] = -i[0];                   // очень слабая утечка, чтобы узел не плавал
            }
        }

        // Вход с гистерезисом: между порогами Low и High уровень не меняется; пока он не определён — порог Mid.
        public int Sense(SimContext c)
        {
            // The rail is floored at 1 V so that a dead supply still gives thresholds. At 3.3 V
            // with Low 0.25 and High 0.75, the pin reads 0 below 0.825 V and 1 above 2.475 V.
            double rail = Math.Max(1, c.V(Rail) - c.V(Gnd));
            double p = c.V(Node) - c.V(Gnd);
            if (p > Profile.High * rail) Level = 1;
            else if (p < Profile.Low * rail) Level = 0;
            else if (Level < 0) Level = p > Profile.Mid * rail ? 1 : 0;
            return Level;
        }
        // напряжение на выводе относительно земли — «показания приборов» панели «Стенд»
        public double Volts(SimContext c) { return c.V(Node) - c.V(Gnd); }

        // «Показания приборов»: ток — из вывода в цепь
        public override double ReadCurrent(SimContext c) { return -PinCurrents(c)[0]; }           // у PinCurrents + внутрь элемента, нам вывод→цепь
        public override double ReadVoltage(SimContext c) { return c.V(Node) - c.V(Gnd); }          // напряжение пина относительно земли МК
        public override double ReadPower(SimContext c) { return 0; }                              // мощность пина внутри МК не считается

        // Режим вывода словами — для тревог и панели «Стенд».
        public virtual string ModeText
        {
            get
            {
                switch (Mode)
                {
                    case EmuPinMode.Input: return "вход";
                    case EmuPinMode.PullUp: return "вход, подтяжка вверх";
                    case EmuPinMode.PullDown: return "вход, подтяжка вниз";
                    case EmuPinMode.Output: return Duty > 0.5 ? "выход 1" : "выход 0";
                    case EmuPinMode.Pwm: return "ШИМ " + (Duty * 100).ToString("0") + " %" + (PwmHz > 0 ? " · " + Hz(PwmHz) : "");   // «ШИМ 50 %», «ШИМ 50 % · 1 кГц»
                    case EmuPinMode.UartRx: return "UART: приём";
                    case EmuPinMode.UartTx: return "UART: передача";
                    case EmuPinMode.Peripheral: return "выход периферии";
                    case EmuPinMode.Analog: return "аналоговый вход";
                    default: return "не задан";
                }
            }
        }
        /// <summary>
        /// The unit is picked by magnitude: 2500 gives 2.5 кГц and 1e6 gives 1 МГц. The formatting
        /// uses the current culture's decimal separator.
        /// </summary>
        public static string Hz(double f)
        {
            if (f >= 1e6) return (f / 1e6).ToString("0.##") + " МГц";
            if (f >= 1e3) return (f / 1e3).ToString("0.##") + " кГц";
            return f.ToString("0.#") + " Гц";
        }
        // Тревоги по выводу на решённом шаге: ток выхода выше рабочего или у предела кристалла,
        // напряжение выше питания или ниже земли.
        public virtual void Check(BenchSession s, BenchPart p, List<BenchIssue> list)
        {
            SimContext c = s.Ctx;
            // rail is not floored here as it is in Sense; the over-voltage test below guards it
            // instead.
            double rail = c.V(Rail) - c.V(Gnd), vPin = c.V(Node) - c.V(Gnd);
            // Current is checked only on driving pins with a converged solution; the voltage
            // checks below still run for Unsolved pins.
            if (Drives && !Unsolved)
            {
                double cur = Math.Abs(ReadCurrent(c));
                if (cur > Profile.MaxSafe)                               // выше рабочего тока вывода
                {
                    // With the default limits, 25 mA is a warning, while 36 mA exceeds 0.85 × 40 =
                    // 34 mA and is an error.
                    bool burns = cur > Profile.AbsMax * 0.85;            // у предела кристалла — ошибка, иначе предупреждение
                    string text = p.Designator + ": вывод " + Label + " (" + ModeText + ") отдаёт " + SimValue.Amps(cur) + (burns ? Profile.FightText : Profile.OverloadText);
                    // The key joins the board prefix, the kind of check, the designator and the
                    // label, so each pin on each board keeps its own issue.
                    list.Add(new BenchIssue { Level = burns ? IssueLevel.Error : IssueLevel.Warning, Part = p, Text = text, Key = KeyPrefix + "pin:" + p.Designator + Label });
                }
            }
            // Over-voltage is tested only when the rail is above 1 V; on 3.3 V with Margin 0.3 the
            // error starts above 3.6 V. The negative test below applies whatever the rail, for
            // anything under −Margin.
            if (rail > 1 && vPin > rail + Profile.Margin)
                list.Add(new BenchIssue { Level = IssueLevel.Error, Part = p, Text = p.Designator + ": вывод " + Label + ": на вывод приходит " + SimValue.Volts(vPin) + " при питании " + SimValue.Volts(rail) + Profile.OverVoltText, Key = KeyPrefix + "v:" + p.Designator + Label });
            else if (vPin < -Profile.Margin)
                list.Add(new BenchIssue { Level = IssueLevel.Error, Part = p, Text = p.Designator + ": вывод " + Label + ": на вывод приходит отрицательное " + SimValue.Volts(vPin) + ".", Key = KeyPrefix + "neg:" + p.Designator + Label });
        }
    }
}
