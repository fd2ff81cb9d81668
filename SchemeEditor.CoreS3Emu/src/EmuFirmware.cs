/*
 * Turns a sketch folder into a native firmware DLL and saves the output of unattended runs. Build
 * returns a ready DLL as given; otherwise it hashes the sketch sources, the runtime library and
 * the shim files into a cache key and reuses a DLL already built under it. On a miss, a
 * machine-wide named mutex serialises the work while the sketch is preprocessed into one C++ file
 * and the build script compiles it, with success judged only by the DLL appearing. HeadlessDump
 * reads a timed press script from the environment and, on Save, drains queued output into a PNG
 * and two text files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SchemeEditor.Sim.Emu;

namespace SchemeEditor.CoreS3Emu
{
    /// <summary>Runs the sketch itself: hands it to the original toolchain, remembers the result.</summary>
    public static class FirmwareBuilder
    {
        public static string NativeDir
        {
            get
            {
                string exe = typeof(FirmwareBuilder).Assembly.Location;
                string app = Path.GetDirectoryName(exe) ?? ".";
                return Path.Combine(app, "CoreS3Emu", "native");
            }
        }

        public static string SketchFolder(string path) { return EmuFirmware.SketchFolder(path); }

        /// <summary>Returns the firmware dll; null + message — nothing to work with.</summary>
        public static string Build(string path, Action<string> progress, out string error)
        {
            error = null;
            // An existing DLL path skips hashing and compiling entirely.
            if (File.Exists(path) && path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) return path;
            string sketch = SketchFolder(path);
            if (sketch == null) { error = "прошивка не найдена: " + path; return null; }

            string native = NativeDir;
            string lib = Path.Combine(native, "out", "CoreS3EmuRuntime.lib");
            if (!File.Exists(lib))
            {
                error = "нет нативной части эмулятора (" + lib + ") — соберите native\\build-runtime.cmd";
                return null;
            }

            // The folder name is the content key, so an unchanged sketch built against the same
            // runtime and shim reuses the earlier DLL.
            string key = Key(sketch, native);
            string dir = Path.Combine(native, "cache", key);
            string dll = Path.Combine(dir, "firmware.dll");
            if (File.Exists(dll)) return dll;

            // Checked only on a cache miss, so cached firmware still loads without a C++
            // toolchain.
            if (EmuTools.VcVars.Length == 0)
            {
                error = "нет компилятора C++ Visual Studio (Visual Studio или бесплатные Build Tools с "
                      + "«Разработкой классических приложений на C++») — скетч для быстрого CoreS3 собрать "
                      + "нечем; положите готовую firmware.dll или впишите у CoreS3 в поле «Эмулятор» ESP32-S3";
                return null;
            }

            // Two windows on the same sketch would compile side by side into one folder and stomp
            // build.cmd/build.log/firmware.o; the mutex serialises the build.
            const string mutexName = "SchemeEditor.CoreS3Emu.FirmwareBuild";
            // The name is fixed, so every build in every process takes its turn, whatever the
            // sketch.
            using (Mutex mtx = new Mutex(false, mutexName))
            {
                // The lock queues this process's own threads first, so the waiting message below
                // appears only while another process holds the mutex.
                lock (BuildLock)
                {
                    bool got;
                    // An abandoned mutex still passes ownership to this thread, so both catches
                    // count as acquired and the ReleaseMutex in finally stays valid.
                    try { got = mtx.WaitOne(0); }
                    catch (AbandonedMutexException) { got = true; } // a crashed holder frees it; we are the owner now
                    if (!got)
                    {
                        if (progress != null) progress("жду, пока прошивку соберёт другое окно…");
                        try { mtx.WaitOne(); }
                        catch (AbandonedMutexException) { }
                    }
                    try { return BuildLocked(sketch, native, key, dir, dll, progress, out error); }
                    finally { mtx.ReleaseMutex(); }
                }
            }
        }

        private static string BuildLocked(string sketch, string native, string key, string dir, string dll,
                                          Action<string> progress, out string error)
        {
            error = null;
            if (File.Exists(dll)) return dll;        // the other window has just finished it

            Directory.CreateDirectory(dir);
            if (progress != null) progress("препроцессор Arduino…");
            string preproc = Preprocess(sketch, out error);
            if (preproc == null) return null;
            // Written without a byte-order mark; the sketch's headers are copied beside it,
            // overwriting stale copies.
            File.WriteAllText(Path.Combine(dir, "sketch.cpp"), preproc, new UTF8Encoding(false));
            foreach (string h in Directory.GetFiles(sketch)
                                          .Where(f => f.EndsWith(".h") || f.EndsWith(".hpp")))
                File.Copy(h, Path.Combine(dir, Path.GetFileName(h)), true);

            if (progress != null) progress("компилятор Visual Studio…");
            // Set on this process so the cmd child inherits it; it stays set afterwards.
            Environment.SetEnvironmentVariable("SE_VCVARS", EmuTools.VcVars);
            string log = EmuTools.Run("cmd.exe", "/c \"\"" + Path.Combine(native, "build-sketch.cmd") + "\" cache\\"
                                                + key + "\"", native, 600000);
            File.WriteAllText(Path.Combine(dir, "build.log"), log, new UTF8Encoding(false));

            // Success is the DLL's presence, not an exit code; build.log is kept either way.
            if (!File.Exists(dll))
            {
                // At most 12 trimmed lines mentioning an error are kept; with none, the whole
                // trimmed log is the message.
                var bad = log.Split('\n').Select(l => l.Trim())
                             .Where(l => l.Contains("error") || l.Contains("ошибка")).Take(12).ToList();
                error = "прошивка не собралась:\n" + (bad.Count > 0 ? string.Join("\n", bad) : log.Trim());
                return null;
            }
            EmuFirmware.Prune(Path.Combine(native, "cache"), 6);
            return dll;
        }

        /// <summary>
        /// Hashes each source file's name and text in sorted order, then the runtime library's
        /// hash, then every shim file's relative path and text in ordinal order; the newline
        /// separators keep a name from running into the text before it. Only the first 8 of the 20
        /// SHA-1 bytes are kept, so the key is always 16 lowercase hex characters.
        /// </summary>
        private static string Key(string sketch, string native)
        {
            using (var sha = SHA1.Create())
            {
                var sb = new StringBuilder();
                foreach (string f in Directory.GetFiles(sketch)
                                              .Where(f => f.EndsWith(".ino", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".h", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".hpp", StringComparison.OrdinalIgnoreCase)
                                                        || f.EndsWith(".cpp", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".c", StringComparison.OrdinalIgnoreCase))
                                              .OrderBy(f => f))
                    sb.Append(Path.GetFileName(f)).Append('\n').Append(File.ReadAllText(f)).Append('\n');
                // whatever we inject into the build is part of the result: the runtime library and the shim
                sb.Append(LibHash(Path.Combine(native, "out", "CoreS3EmuRuntime.lib")));
                string shim = Path.Combine(native, "shim");
                foreach (string f in Directory.GetFiles(shim, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    sb.Append(f.Substring(shim.Length)).Append('\n').Append(File.ReadAllText(f)).Append('\n');
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                return BitConverter.ToString(h, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Last library hash and the path it belongs to; asking again for the same path returns the
        /// stored hash without rereading the file.
        /// </summary>
        private static string _libHash, _libPath;

        private static string LibHash(string lib)
        {
            if (_libHash != null && _libPath == lib) return _libHash;
            using (var sha = SHA1.Create())
            using (var fs = File.OpenRead(lib))
                _libHash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
            _libPath = lib;
            return _libHash;
        }

        public static string Fqbn = "esp32:esp32:m5stack_cores3";

        private static readonly object BuildLock = new object();

        /// <summary>The sketch as one C++ text: arduino-cli's preprocessing when it is available,
        /// otherwise the .ino files joined together.</summary>
        private static string Preprocess(string sketch, out string error)
        {
            error = null;
            // When arduino-cli exists, a failed platform setup ends the build with its reason
            // rather than falling back.
            if (EmuTools.HasArduinoCli)
            {
                string why;
                if (!EmuTools.EnsurePlatform(Fqbn, null, out why)) { error = why; return null; }
                // a missing library is installed and the preprocessing is tried again
                string o = EmuTools.ConfigArg + "compile --fqbn " + Fqbn + " --preprocess \"" + sketch + "\"";
                int code = 0; string err = "", outp = "";
                // Stops at the first success or when InstallMissingLibrary installs nothing, so a
                // sketch missing several libraries gets them one per pass.
                for (int pass = 0; pass < 5; pass++)
                {
                    outp = EmuTools.Run(EmuTools.ArduinoCli, o, sketch, 300000, out code, out err);
                    if (code == 0 || !EmuTools.InstallMissingLibrary(err + outp, null)) break;
                }
                // Exit code 0 isn't enough: the output must also contain "setup", which every
                // sketch defines; otherwise stderr, or stdout when stderr is blank, is reported.
                if (code == 0 && outp.Contains("setup")) return outp;
                error = "препроцессор Arduino не справился: " + (err.Trim().Length > 0 ? err.Trim() : outp.Trim());
                return null;
            }
            // Fallback: the .ino named like its folder comes first and the rest keep GetFiles
            // order, since OrderBy is stable. Each file gets a #line directive with doubled
            // backslashes, because the file name there is a string literal, so compiler messages
            // point at the original file and line.
            var sb = new StringBuilder("#include <Arduino.h>\n");
            foreach (string f in Directory.GetFiles(sketch, "*.ino")
                                          .OrderBy(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(sketch) ? 0 : 1))
                sb.Append("#line 1 \"").Append(f.Replace("\\", "\\\\")).Append("\"\n").Append(File.ReadAllText(f)).Append('\n');
            return sb.ToString();
        }
    }

    /// <summary>What lands in the result folder.</summary>
    public static class HeadlessDump
    {
        public const string EnvVar = "SCHEMEEDITOR_EMU_DUMP";
        public static string Folder { get { return EmuDump.Folder(EnvVar); } }

        /// <summary>A scenario "seconds:+button|-button|!reset" — presses without a window.</summary>
        public static List<KeyValuePair<double, string>> Script()
        {
            // Reads SCHEMEEDITOR_EMU_SCRIPT as ';'-separated "seconds:action" entries;
            // "2.5:+A;1:!reset" gives (1, "!reset") then (2.5, "+A"), and an unset variable gives
            // an empty list.
            var list = new List<KeyValuePair<double, string>>();
            string env = Environment.GetEnvironmentVariable("SCHEMEEDITOR_EMU_SCRIPT");
            if (string.IsNullOrEmpty(env)) return list;
            foreach (string part in env.Split(';'))
            {
                int colon = part.IndexOf(':');
                double at;
                // Entries without a colon, starting with one, or with an unparsable time are
                // dropped; the invariant culture reads "2.5" regardless of the system's decimal
                // separator.
                if (colon <= 0 || !double.TryParse(part.Substring(0, colon).Trim(),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out at))
                    continue;
                list.Add(new KeyValuePair<double, string>(at, part.Substring(colon + 1).Trim()));
            }
            // List.Sort isn't stable, so entries with equal times may swap.
            list.Sort((a, b) => a.Key.CompareTo(b.Key));
            return list;
        }

        public static void Track(EmulatedCoreS3 e) { EmuDump.Track(e, EnvVar); }

        /// <summary>
        /// Files are named by the designator, or "CoreS3" when it is empty; the queues are drained,
        /// so each call saves only output that arrived since the previous one.
        /// </summary>
        internal static void Save(EmulatedCoreS3 e, EmuNative n)
        {
            string dir = Folder;
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                Directory.CreateDirectory(dir);
                string name = e.Designator.Length > 0 ? e.Designator : "CoreS3";
                var px = new uint[320 * 240];
                int w, h, rot; bool lcd;
                // A PNG is written only when Frame succeeds with a non-zero width.
                if (n.Frame(px, out w, out h, out rot, out lcd) && w > 0)
                    PngWriter.Save(Path.Combine(dir, name + ".png"), px, w, h);
                var usb = new StringBuilder();
                var notes = new StringBuilder();
                // The emulator's queued text goes before the native side's, in both files.
                string s;
                while (e.UsbOut.TryDequeue(out s)) usb.Append(s);
                usb.Append(n.UsbTake());
                while (e.Notes.TryDequeue(out s)) notes.AppendLine(s);
                while ((s = n.NoteTake()) != null) notes.AppendLine(s);
                int src;
                // The firmware clock is divided by a million and printed in seconds with three
                // decimals.
                notes.AppendLine("состояние: " + e.State + "; время прошивки "
                                 + ((n.NowUs / 1e6).ToString("0.000")) + " с; " + n.Status(out src));
                File.WriteAllText(Path.Combine(dir, name + ".usb.txt"), usb.ToString(), new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(dir, name + ".log.txt"), notes.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // a failed dump must not pass silently either
                try { File.WriteAllText(Path.Combine(dir, "dump-error.txt"), ex.ToString()); } catch { }
            }
        }
    }
}
