/*
 * Turns a firmware path into an image to run. A ready .bin or .elf passes through unchanged, while
 * a sketch folder, or the folder of a given .ino, is built for the requested board through a
 * cached build that returns the merged image.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace SchemeEditor.Esp32Emu
{
    /// <summary>
    /// Готовая прошивка для Esp32Emu: собрать .ino arduino-cli на нужную плату и отдать .merged.bin.
    /// </summary>
    public static class FirmwareBuilder
    {
        public const string FqbnDevKit = "esp32:esp32:esp32s3"; // ESP32-S3-DevKitC-1
        public const string FqbnCoreS3 = "esp32:esp32:m5stack_cores3"; // M5Stack CoreS3

        /// <summary>
        /// The cache sits under this assembly's folder, so every run of the same installation
        /// reuses earlier builds.
        /// </summary>
        public static string CacheDir => Path.Combine(Path.GetDirectoryName(typeof(FirmwareBuilder).Assembly.Location) ?? ".", "Esp32Emu", "cache");

        /// <summary>Готовый образ: существующий файл .bin или .elf.</summary>
        public static bool IsImage(string path)
        {
            string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            return (ext == ".bin" || ext == ".elf") && File.Exists(path);
        }

        /// <summary>
        /// Путь к образу прошивки. Готовый образ отдаётся как есть; .ino или папку собирает arduino-cli с кэшем.
        /// </summary>
        public static string Prepare(string path, string fqbn, Action<string> progress, out string error)
        {
            error = null;
            if (IsImage(path)) return path;
            // A .ino file stands for its whole folder. Any other path that is neither a folder nor
            // a ready image ends with an error and a null result.
            string source = Directory.Exists(path) ? path
                : File.Exists(path) && path.EndsWith(".ino", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(path) : null;
            if (source == null) { error = "прошивка не найдена: " + path; return null; }
            return Sim.Emu.EmuFirmware.BuildCached(source, fqbn, CacheDir, ".ino.merged.bin", "*.merged.bin", "SchemeEditor.Esp32Emu.Build", 900000, progress, out error);
        }
    }
}
