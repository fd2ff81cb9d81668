/*
 * Saves the outcome of an emulated ESP32-S3 run into the folder named by an environment variable,
 * so a run can be checked afterwards. Track hands the model to EmuDump together with that
 * variable. Save writes four files named after the model's designator: the UART0 log, a log of
 * state, notes and I2C modules, the pins with their voltages, and a PNG of the screen.
 */
using System;
using System.IO;
using System.Text;
using SchemeEditor.Sim.Emu;

namespace SchemeEditor.Esp32Emu
{
    /// <summary>
    /// Контрольный режим: переменная среды ведёт каждый запуск модели ESP32-S3 в её папку и
    /// сохраняет итог — журнал UART0, состояние пинов и снимок экрана.
    /// </summary>
    public static class Headless
    {
        public const string EnvVar = "SCHEMEEDITOR_ESP32_DUMP";

        /// <summary>Папка из переменной среды; пустая строка — проверка выключена.</summary>
        public static string Folder { get { return EmuDump.Folder(EnvVar); } }

        /// <summary>Включить контрольный режим на модели.</summary>
        public static void Track(EmulatedEsp32 e)
        {
            EmuDump.Track(e, EnvVar);
        }

        internal static void Save(EmulatedEsp32 e)
        {
            string folder = Folder;
            // An empty or null folder turns saving off entirely.
            if (string.IsNullOrEmpty(folder)) return;
            // Any failure stops saving quietly; files already written stay in the folder.
            try
            {
                Directory.CreateDirectory(folder);
                string stem = Path.Combine(folder, e.Designator);
                // All three text files are written as UTF-8 without a byte order mark.
                var utf8NoBom = new UTF8Encoding(false);
                File.WriteAllText(stem + ".uart0.txt", e.Uart0Log.ToString(), utf8NoBom);
                var log = new StringBuilder();
                log.AppendLine("состояние: " + e.State + "; время прошивки "
                    + e.FirmwareSeconds.ToString("0.000") + " с; перезапусков " + e.Resets.ToString());
                string note;
                while (e.Notes.TryDequeue(out note)) log.AppendLine(note);
                string external = e.ExternalSummary;
                if (external.Length > 0) log.AppendLine("модули на шине I2C при остановке:"
                    + Environment.NewLine + external);
                File.WriteAllText(stem + ".log.txt", log.ToString(), utf8NoBom);
                var pins = new StringBuilder();
                foreach (Esp32Pin pin in e.PinList)
                {
                    // Each pin is one tab-separated line of label, mode and voltage with three
                    // decimals; a voltage of 3.3 prints as "3.300 В".
                    pins.AppendLine(pin.Label + "\t" + pin.ModeText + "\t"
                        + e.VoltageAt(pin).ToString("0.000") + " В");
                }
                File.WriteAllText(stem + ".pins.txt", pins.ToString(), utf8NoBom);
                e.SaveScreenPng(stem + ".png");
            }
            catch { }
        }
    }
}
