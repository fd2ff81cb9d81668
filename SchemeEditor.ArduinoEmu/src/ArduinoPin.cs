/*
 * Extends the shared emulator pin with fields for a board pin: a function code, the last applied
 * voltage, and connection and software-serial flags. Analog-only pins start in analog mode, and
 * ModeText refines the input texts using Func.
 */
using System;
using SchemeEditor.Sim;
using SchemeEditor.Sim.Emu;

namespace SchemeEditor.ArduinoEmu
{
    /// <summary>Вывод Arduino.</summary>
    public sealed class ArduinoPin : EmuPin
    {
        public readonly bool AnalogOnly;
        public int Func;              // функция вывода: GPIO / UART / SPI / I2C / USB

        public ArduinoPin(int index, string label, int node, int rail, int gnd, bool analogOnly)
            : base(index, label, node, rail, gnd, EmuPinProfile.Avr, "avr")
        {
            AnalogOnly = analogOnly;
            // Only the starting mode is set here.
            if (analogOnly) Mode = EmuPinMode.Analog;
        }

        public int Index { get { return Number; } }
        /// <summary>
        /// Starts as NaN, which compares unequal to every voltage, including itself.
        /// </summary>
        public double LastVolts = double.NaN;
        public bool Connected = true;
        public bool SoftUart;                 // выбран SoftwareSerial

        public override string ModeText
        {
            get
            {
                switch (Mode)
                {
                    // Func values 3 and 5 equal ArduinoNative.FuncUartRx and FuncI2c. Other
                    // functions get the plain input texts, and modes other than the two inputs use
                    // the base text.
                    case EmuPinMode.Input: return Func == ArduinoNative.FuncUartRx ? "UART: приём" : (Func == ArduinoNative.FuncI2c ? "I2C" : "вход");
                    case EmuPinMode.PullUp: return Func == ArduinoNative.FuncI2c ? "I2C, подтяжка" : "вход, подтяжка вверх";
                    default: return base.ModeText;
                }
            }
        }
    }
}
