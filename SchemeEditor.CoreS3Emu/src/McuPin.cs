/*
 * Represents an ESP32-S3 pin as an EmuPin with that profile and the "mcu" tag, exposing the pin
 * number as Gpio.
 */
using SchemeEditor.Sim.Emu;

namespace SchemeEditor.CoreS3Emu
{
    /// <summary>
    /// Вывод ESP32-S3 — тот же EmuPin с профилем ESP32-S3 и номером GPIO;
    /// не заданный режим показывается как вход.
    /// </summary>
    public sealed class McuPin : EmuPin
    {
        public McuPin(int gpio, string label, int node, int rail, int gnd)
            : base(gpio, label, node, rail, gnd, EmuPinProfile.Esp32S3, "mcu")
        {
        }

        public int Gpio { get { return Number; } }

        public override string ModeText
        {
            get
            {
                // A pin with no mode set reads as an input.
                if (Mode != EmuPinMode.None) return base.ModeText;
                return "не задан (вход)";
            }
        }
    }
}
