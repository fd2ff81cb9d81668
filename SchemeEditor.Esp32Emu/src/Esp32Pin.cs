/*
 * Models one ESP32-S3 pin on the shared emulator pin model, adding a GPIO-matrix signal number
 * that appears in the mode text.
 */
using SchemeEditor.Sim.Emu;

namespace SchemeEditor.Esp32Emu
{
    /// <summary>Пин ESP32-S3.</summary>
    public sealed class Esp32Pin : EmuPin
    {
        /// <summary>Номер сигнала GPIO-матрицы.</summary>
        public int Signal = -1;

        public Esp32Pin(int gpio, string label, int node, int rail, int gnd)
            : base(gpio, label, node, rail, gnd, EmuPinProfile.Esp32S3, "esp32")
        {
        }

        /// <summary>
        /// Same value as Number, the GPIO passed to the constructor.
        /// </summary>
        public int Gpio { get { return Number; } }

        public override string ModeText
        {
            get
            {
                if (Mode == EmuPinMode.Peripheral) return "выход периферии (сигнал " + Signal + ")";
                return base.ModeText;
            }
        }
    }
}
