/*
 * Models an I2C module and its hub pins. M5I2cUnit only stores node numbers for the bus, supply
 * and per-channel lines and adds nothing to the matrix. Each PbHubPin is its own behavioural
 * element that drives or loads one MCU node. Duty switches a pin between output and input mode,
 * and Check reads the solved voltages afterwards to append issues for excessive output current or
 * a pin voltage above its rail.
 */
using System;
using System.Collections.Generic;

namespace SchemeEditor.Sim
{
    /// <summary>I2C-модуль M5Stack: выводы шины, питания и гнёзда PbHub.</summary>
    public sealed class M5I2cUnit : SimElement
    {
        public override void Stamp(SimContext c) { } // в матрицу модуль ничего не вносит

        /// <summary>Минимальное напряжение питания, при котором модуль считается включённым.</summary>
        public double MinSupply = 3.5;
        /// <summary>
        /// An unassigned V5 (−1) reports unpowered without reading any node voltage.
        /// </summary>
        public bool Powered(SimContext c) { return V5 >= 0 && c.V(V5) - c.V(Gnd) >= MinSupply; }

        /// <summary>
        /// Returns an empty list rather than null for a null circuit, so callers can iterate the
        /// result directly.
        /// </summary>
        public static List<M5I2cUnit> In(SimCircuit c)
        { var l = new List<M5I2cUnit>(); if (c == null) return l; foreach (var e in c.Elements) if (e is M5I2cUnit u) l.Add(u); return l; }

        public string Kind = "", Designator = "", Title = "";
        public int Address;
        public int Sda = -1, Scl = -1, V5 = -1, Gnd = -1;
        /// <summary>
        /// −1 marks an unconnected line for each of the six channels; Io gives two pin slots per
        /// channel and starts with every slot null.
        /// </summary>
        public readonly int[] ChSda = { -1, -1, -1, -1, -1, -1 }, ChScl = { -1, -1, -1, -1, -1, -1 };
        public readonly PbHubPin[,] Io = new PbHubPin[6, 2];

        public override string ToString() { return Designator + " " + Title; }
    }

    /// <summary>Вывод PbHub (STM32F030): выход — ~40 Ом к питанию Rail, вход — высокоомный.
    /// Выводы PA0-PA7 терпят только 3,3 В.</summary>
    public sealed class PbHubPin : BehavioralElement, IBenchSelfCheck
    {
        public readonly int Channel, IoIndex;
        public readonly int Node;       // этот MCU-вывод
        public readonly int Rail;       // питание выводов, к которому тянет выход
        public readonly int Gnd;
        public const double Rout = 40.0;
        public const double AbsMax = 0.025; // PA0-PA7: предельный ток 25 мА
        /// <summary>≥0 — вывод работает выходом с этой скважностью; &lt;0 — вход.</summary>
        public double Duty = -1;
        /// <summary>Частота ШИМ для отображения.</summary>
        public double PwmHz;

        /// <summary>
        /// The Pins order fixes the index meaning in Eval: 0 is the MCU node, 1 the rail, 2 ground.
        /// </summary>
        public PbHubPin(int channel, int io, int node, int rail, int gnd) { Channel = channel; IoIndex = io; Node = node; Rail = rail; Gnd = gnd; Pins = new[] { node, rail, gnd }; }

        public string Label { get { return "гнездо " + Channel + " IO" + IoIndex + (IoIndex == 0 ? " (бел.)" : " (жёлт.)"); } }

        protected override void Eval(SimContext c, double[] v, double[] i)
        {
            double vCc = v[1] - v[2];
            if (Duty >= 0) // выход: скважность задаёт долю напряжения питания
            {
                // Target voltage is Duty (capped at 1) times the rail voltage (negative treated as
                // 0), and the gap to the pin voltage drives current through Rout; e.g. Duty 0.5,
                // 3.3 V rail, pin at 1.0 V gives (1.65 − 1.0)/40 ≈ 16 mA.
                double d = (Math.Min(1.0, Duty) * Math.Max(0, vCc) - (v[0] - v[2])) / Rout;
                d = Smooth.Limit(d, AbsMax, 0.05);
                // The positive part of d is booked on the rail and the remainder on ground, so the
                // three pin currents always sum to zero.
                double src = Smooth.Pos(d, 1e-8);
                i[0] = -d; i[1] = src; i[2] = d - src;
            }
            else { i[0] = (v[0] - v[2]) * 1e-9; i[1] = 0; i[2] = -i[0]; }
        }

        public double Volts(SimContext c) { return c.V(Node) - c.V(Gnd); }
        public string ModeText { get { return Duty < 0 ? "вход" : PwmHz > 0 ? "ШИМ " + (Duty * 100).ToString("0") + " % · " + SimValue.Hertz(PwmHz) : Duty > 0.5 ? "выход 1" : "выход 0"; } }

        public override double ReadCurrent(SimContext c) { return -PinCurrents(c)[0]; }
        public override double ReadVoltage(SimContext c) { return c.V(Node) - c.V(Gnd); }
        public override double ReadPower(SimContext c) { return 0; }

        public void Check(BenchSession s, BenchPart p, List<BenchIssue> list)
        {
            var c = s.Ctx; double vCc = c.V(Rail) - c.V(Gnd), vMcu = c.V(Node) - c.V(Gnd);
            string who = p.Designator + ": " + Label;
            // Flags output current above 85 % of AbsMax, i.e. over 21.25 mA, and never in input
            // mode; the Key combines designator, channel and IO index so each pin reports
            // separately.
            if (Duty >= 0 && Math.Abs(ReadCurrent(c)) > AbsMax * 0.85)
                list.Add(new BenchIssue { Level = IssueLevel.Error, Part = p, Key = "pbhub:" + p.Designator + Channel + IoIndex, Text = who + " (" + ModeText + ") отдаёт " + SimValue.Amps(Math.Abs(ReadCurrent(c))) + " — выход STM32F030 упирается в чужой выход или в землю/питание." });
            // The rail must exceed 1 V, so an unpowered hub raises nothing; the pin may sit up to
            // 0.3 V above the rail, e.g. a 3.3 V rail flags anything over 3.6 V.
            if (vCc > 1 && vMcu > vCc + 0.3)
                list.Add(new BenchIssue { Level = IssueLevel.Error, Part = p, Key = "pbhubv:" + p.Designator + Channel + IoIndex, Text = who + ": на вывод приходит " + SimValue.Volts(vMcu) + " — у PbHub логика 3,3 В (по протоколу PbHub), выводы PA0…PA7 не терпят 5 В." });
        }
    }
}
