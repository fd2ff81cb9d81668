/*
 * Locates arduino-cli, its config file and the Visual C++ environment script, then runs external
 * processes and drives arduino-cli through them. Each lookup runs lazily, once per process, under
 * one shared lock; its setter replaces the result. CompileSketch first makes sure the board core
 * is installed with EnsurePlatform, then alternates compiling and InstallMissingLibrary.
 * ErrorLines condenses a log for messages. All command lines are built from ConfigArg and Arg.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SchemeEditor.Sim.Emu
{
    /// <summary>Переиспользуемые опоры встроенных плат. Первая - поиск инструментов Arduino.</summary>
    public static class EmuTools
    {
        /// <summary>
        /// One lock guards all three cached paths and their "searched" flags.
        /// </summary>
        static readonly object Gate = new object();
        static string _cli, _cfg, _vcvars;
        static bool _cliDone, _vcDone;                       // «уже искали» — иначе платформа без инструмента искала бы в файловой системе на каждую плату схемы

        public static string EditorFolder
        {
            // The directory of the loaded assembly, or "." if there is none.
            get { return Path.GetDirectoryName(typeof(EmuTools).Assembly.Location) ?? "."; }
        }

        /// <summary>arduino-cli, положенный рядом с редактором (Tools\arduino-cli) — отдельная установка Arduino не нужна.</summary>
        public static string OwnArduinoCli
        {
            get { return Path.Combine(EditorFolder, "Tools", "arduino-cli", "arduino-cli.exe"); }
        }

        public static string ArduinoCli
        {
            // The first read runs the search once. An empty result is cached too, so HasArduinoCli
            // stays false without searching again. The setter stores "" for null and also ends the
            // search.
            get { lock (Gate) { if (!_cliDone) { _cli = FindArduinoCli(); _cliDone = true; } return _cli; } }
            set { lock (Gate) { _cli = value ?? ""; _cliDone = true; } }
        }

        static string FindArduinoCli()
        {
            // Order: environment variable, bundled copy, PATH, per-user install, then a fixed
            // install location. The first existing file wins, and the result is empty when none
            // exists.
            string env = Environment.GetEnvironmentVariable("SCHEMEEDITOR_ARDUINO_CLI");
            // Своя папка — раньше установки Arduino.
            foreach (string p in new[] { env, OwnArduinoCli, OnPath("arduino-cli.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "arduino-cli", "arduino-cli.exe"),
                @"E:\Arduino\arduino-cli.exe" })
            {
                if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
            }
            return "";
        }

        public static string ArduinoConfig
        {
            // Caching relies on _cfg being non-null; Find returns "" rather than null, so a failed
            // search is not repeated.
            get { lock (Gate) { if (_cfg == null) _cfg = FindArduinoConfig(); return _cfg; } }
            set { lock (Gate) _cfg = value ?? ""; }
        }

        static string FindArduinoConfig()
        {
            string env = Environment.GetEnvironmentVariable("SCHEMEEDITOR_ARDUINO_CONFIG");
            if (!string.IsNullOrEmpty(env) && File.Exists(env)) return env;
            // Берём конфиг, ведущий к рабочей установке: тот, в папке данных которого есть packages (ядра).
            // Иначе — конфиг рядом с arduino-cli.
            string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (string c in new[] { @"E:\Arduino\arduino-cli.yaml",
                Path.Combine(la, "Programs", "arduino-cli", "arduino-cli.yaml"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".arduinoIDE", "arduino-cli.yaml"),
                Path.Combine(la, "Arduino15", "arduino-cli.yaml") })
            {
                // A candidate counts only if its data folder contains packages, where installed
                // cores live.
                if (File.Exists(c) && Directory.Exists(Path.Combine(DataDirOf(c), "packages"))) return c;
            }
            // ArduinoCli is read while Gate is already held by this thread. C# locks are
            // reentrant, so the nested lock does not deadlock.
            string cli = ArduinoCli; string near = cli.Length > 0 ? Path.Combine(Path.GetDirectoryName(cli) ?? ".", "arduino-cli.yaml") : "";
            return near.Length > 0 && File.Exists(near) ? near : "";
        }

        // data: — всё значение после двоеточия, не последнее слово: Windows-пути бывают с пробелами
        public static string DataDirOf(string yaml)
        {
            try
            {
                foreach (string raw in File.ReadAllLines(yaml))
                {
                    string line = raw.Trim();
                    // Lines are trimmed, so an indented data: nested under another key also
                    // matches; the first match wins.
                    if (line.StartsWith("data:", StringComparison.Ordinal))
                        return Environment.ExpandEnvironmentVariables(line.Substring(5).Trim().Trim('"', '\''));
                }
            }
            catch { }
            // This default is used when the file cannot be read or has no data: line.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Arduino15");
        }

        public static bool HasArduinoCli { get { return ArduinoCli.Length > 0; } }

        /// <summary>Ключ --config-file для arduino-cli, если конфиг найден; иначе пусто.</summary>
        public static string ConfigArg { get { string c = ArduinoConfig; return c.Length > 0 ? "--config-file \"" + c + "\" " : ""; } }

        // Путь к vcvars64.bat: env → vswhere.
        public static string VcVars
        {
            // Uses the same run-once caching as ArduinoCli.
            get { lock (Gate) { if (!_vcDone) { _vcvars = FindVcVars(); _vcDone = true; } return _vcvars; } }
            set { lock (Gate) { _vcvars = value ?? ""; _vcDone = true; } }
        }

        static string FindVcVars()
        {
            string env = Environment.GetEnvironmentVariable("SCHEMEEDITOR_VCVARS");
            if (!string.IsNullOrEmpty(env) && File.Exists(env)) return env;
            string vsw = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft Visual Studio", "Installer", "vswhere.exe");
            if (File.Exists(vsw))
            {
                int ec; string es;
                // vswhere prints one installation path per line; the first path that contains
                // vcvars64.bat is used.
                var lines = Run(vsw, "-latest -prerelease -products * -requires Microsoft.VisualStudio.Component.VC.Tools.x86.x64 -property installationPath", null, 30000, out ec, out es);
                foreach (string l in lines.Split('\n'))
                {
                    string p = Path.Combine(l.Trim(), "VC", "Auxiliary", "Build", "vcvars64.bat");
                    if (l.Trim().Length > 0 && File.Exists(p)) return p;
                }
            }
            return "";
        }

        public static string OnPath(string exe)
        {
            // Entries are trimmed of spaces and quotes. An entry with illegal path characters
            // makes Path.Combine throw and is skipped.
            foreach (string p in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
            {
                try { string c = Path.Combine(p.Trim().Trim('"'), exe); if (p.Trim().Length > 0 && File.Exists(c)) return c; } catch { }
            }
            return null;
        }

        // Один аргумент командной строки в кавычках: значение не может добавить свои ключи.
        static string Arg(string value)
        {
            // Quotes are removed and trailing backslashes dropped, since a backslash before the
            // closing quote would escape it: x"y\ becomes "xy".
            return "\"" + (value ?? "").Replace("\"", "").TrimEnd('\\') + "\"";
        }

        // ---------- процессы: вывод читается асинхронно, до ожидания ----------

        public static string Run(string exe, string args, string workDir, int timeoutMs, out int exitCode, out string stderr)
        {
            // Output is decoded as UTF-8. Exceptions from Process.Start, such as a missing exe,
            // reach the caller.
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            if (!string.IsNullOrEmpty(workDir)) psi.WorkingDirectory = workDir;
            using (var p = Process.Start(psi))
            {
                var err = new StringBuilder(); var o = new StringBuilder();
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (o) o.AppendLine(e.Data); };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
                // Reading starts before the wait, so a child that fills its pipe buffer cannot
                // block.
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // On timeout the process is killed, and a line containing "error" is added for
                // ErrorLines to pick up.
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    lock (err) err.AppendLine("error: не уложилось во время");
                }
                // The parameterless wait also lets the asynchronous readers reach end of stream,
                // so both builders are complete before they are read.
                p.WaitForExit();
                exitCode = p.ExitCode; lock (err) stderr = err.ToString(); lock (o) return o.ToString();
            }
        }

        public static string Run(string exe, string args, string workDir, int timeoutMs)
        {
            string err;
            // Returns stdout followed by stderr. The exit code is dropped, so callers judge
            // success from the content.
            return Run(exe, args, workDir, timeoutMs, out _, out err) + err;
        }

        /// <summary>Компилирует скетч arduino-cli под <paramref name="fqbn"/>; недостающую библиотеку ставит и повторяет сборку (до 5 попыток).</summary>
        public static string CompileSketch(string sketch, string fqbn, string buildDir, int timeoutMs, Action<string> progress = null)
        {
            // сначала ядро платы, потом недостающие библиотеки — по ошибкам сборки
            string error;
            // A core failure returns at once, as a log starting with "error: " so that ErrorLines
            // shows it.
            if (!EnsurePlatform(fqbn, progress, out error)) return "error: " + error;
            string log = "";
            // Two missing headers, for example: attempt 1 fails and installs A, attempt 2 fails
            // and installs B, attempt 3 builds and the loop ends. A failed install, or a log
            // without the pattern, also ends the loop; the last log is returned.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                log = Run(ArduinoCli, ConfigArg + "compile --jobs 2 -b " + Arg(fqbn) + " --build-path \"" + buildDir + "\" \"" + sketch + "\"", null, timeoutMs);
                if (!InstallMissingLibrary(log, progress)) break;
            }
            return log;
        }

        /// <summary>platform:arch — первые два поля fqbn.</summary>
        public static string PlatformOf(string fqbn)
        {
            string[] p = (fqbn ?? "").Split(':');
            // "a:b:c" gives "a:b"; input with fewer than two fields is returned as it is.
            return p.Length >= 2 ? p[0] + ":" + p[1] : fqbn ?? "";
        }

        /// <summary>
        /// Ставит ядро платы, если arduino-cli его не видит: первая сборка на чистой машине качает ядро,
        /// о чём сообщает progress. Возвращает false и текст ошибки, а не кидает.
        /// </summary>
        public static bool EnsurePlatform(string fqbn, Action<string> progress, out string error)
        {
            error = null;
            if (!HasArduinoCli) { error = "нет arduino-cli"; return false; }
            string pkg = PlatformOf(fqbn);
            // ядро уже стоит — работа окончена
            string list = Run(ArduinoCli, ConfigArg + "core list", null, 120000, out _, out _);
            // core list prints each installed platform ID at the start of a line, followed by
            // whitespace; the match is multiline and case-insensitive.
            if (Regex.IsMatch(list, "^" + Regex.Escape(pkg) + @"\s", RegexOptions.Multiline | RegexOptions.IgnoreCase)) return true;
            if (progress != null) progress("первая сборка под " + pkg + ": скачиваю ядро платы (один раз, нужен интернет)…");
            // The index update's result is not checked. The install is judged by its exit code,
            // with up to an hour allowed.
            Run(ArduinoCli, ConfigArg + "core update-index", null, 600000, out _, out _);
            string log = Run(ArduinoCli, ConfigArg + "core install " + Arg(pkg), null, 60 * 60 * 1000, out int c2, out string e2);
            if (c2 == 0) return true;
            error = "не удалось скачать ядро " + pkg + " — проверьте интернет и место на диске:\n" + ErrorLines(log + e2, 6);
            return false;
        }

        /// <summary>По «fatal error: X.h: No such file or directory» ставит библиотеку X; true — поставлена, сборку стоит повторить.</summary>
        public static bool InstallMissingLibrary(string log, Action<string> progress)
        {
            // Only the first missing header is handled per call, and the library is installed
            // under the header's base name: Foo.h installs Foo.
            Match m = Regex.Match(log ?? "", @"fatal error: ([\w\-]+)\.h[^:]*: No such file or directory");
            if (!m.Success) return false;
            string lib = m.Groups[1].Value;
            if (progress != null) progress("скетчу нужна библиотека " + lib + " — ставлю…");
            Run(ArduinoCli, ConfigArg + "lib install \"" + lib + "\"", null, 900000, out int c, out _);
            return c == 0;
        }

        /// <summary>Строки лога с ошибками, не больше <paramref name="max"/>; если таких нет — весь лог.</summary>
        public static string ErrorLines(string log, int max)
        {
            // "error" is matched case-sensitively; with max 10, the first ten matching lines are
            // kept in log order.
            string lines = string.Join("\n", (log ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Contains("error") || l.Contains("ошибка")).Take(max));
            return lines.Length > 0 ? lines : (log ?? "").Trim();
        }
    }
}
