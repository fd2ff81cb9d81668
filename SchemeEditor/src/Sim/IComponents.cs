/*
 * Simulation constants and enumerations for solver mode, meter and indicator kinds and issue
 * levels. IssueLevel numbers Info as zero, while ErcLevel numbers Error as zero,
 * so their numeric values are not interchangeable.
 */
using System;
using SchemeEditor.Model;

namespace SchemeEditor.Sim
{
    public enum SimMode { Dc, Transient }

    /// <summary>Тепловое напряжение kT/q, В.</summary>
    public static class SimConst
    {
        /// <summary>
        /// As a const, this value is fixed and is copied into every place that uses it.
        /// </summary>
        public const double Vt = 0.025693;
    }

    // =============================================================
    //  ПРИБОРЫ ИЗМЕРЕНИЯ
    // =============================================================

    /// <summary>Род измерения прибора.</summary>
    public enum MeterKind { None, Volt, Amp, Watt, Ohm, Frequency, Counter, Scope, Temperature }

    /// <summary>Вид индикатора на схеме.</summary>
    public enum Indicator { None, Led, Lamp, Neon, Sound, Motor, Meter, SevenSegment, Relay, Fuse }

    /// <summary>Уровень замечания симуляции.</summary>
    public enum IssueLevel { Info, Warning, Error }
}
