/*
 * Lists the modes a processor pin can take, from plain input and output to PWM, UART lines,
 * peripheral use and analog.
 */
using SchemeEditor.Model;

namespace SchemeEditor.Sim.Emu
{
    /// <summary>Режим вывода процессора.</summary>
    public enum EmuPinMode
    {
        None, Input, PullUp, PullDown, Output, Pwm,
        UartRx, UartTx, Peripheral, Analog
    }
}
