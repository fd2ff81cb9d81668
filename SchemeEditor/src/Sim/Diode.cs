/*
 * Junction models for a Newton solver. DiodeModel holds the parameters, Junction limits junction
 * voltage jumps between iterations, and Diode linearises the static Eval current around a limited
 * voltage in every Stamp. During Setup, Diode adds its series resistance and junction capacitance
 * as separate child elements. Diode keeps the last limited voltage between Stamps and the reverse
 * breakdown current between accepted steps for avalanche noise. PhotoDiode adds a light current,
 * TunnelDiode uses its own curve with a 0.1 V step clamp, and PhotoTransistor derives collector
 * current from light or from an LED model.
 */
using System;

namespace SchemeEditor.Sim
{
    /// <summary>Модель диода по Шокли с последовательным сопротивлением, ёмкостью и пробоем</summary>
    public sealed class DiodeModel
    {
        public string Name = "D";
        public double Is = 1e-14;   // ток насыщения
        public double N = 1.0;      // коэффициент эмиссии
        public double Rs = 0.1;     // последовательное сопротивление, Ом
        public double Cj;           // барьерная ёмкость
        public double BV;           // пробивное напряжение (0 — не пробивается)
        public double IBV = 1e-3;   // ток пробоя
        public double NBV = 1.0;
        public double MaxCurrent = 1.0;
        public double MaxReverse = 100.0;
        public double MaxPower;
        public bool IsLed;
        public bool Bidirectional;  // симметричный ограничитель / стабилитрон в двух знаках
        /// <summary>Коэффициент лавинного шума при пробое.</summary>
        public double NoiseK = 1e6;
        public string LedColor = "";
        public double LedNominal = 0.020; // номинальный ток светодиода, А

        /// <summary>
        /// All fields are values or strings, so editing a clone leaves the original unchanged.
        /// </summary>
        public DiodeModel Clone() { return (DiodeModel)MemberwiseClone(); }

        /// <summary>Ток насыщения, при котором диод даёт прямое напряжение vf на токе atCurrent.</summary>
        public static double IsFor(double vf, double atCurrent, double n, double rs)
        {
            // Removes the Rs drop, then inverts the exponential, e.g. vf 0.7 V at 10 mA, n 1, rs
            // 0.1 Ω gives v0 = 0.699 V and Is ≈ 1.5e-14.
            double v0 = vf - atCurrent * rs;
            return atCurrent / Math.Exp(v0 / (n * SimConst.Vt));
        }
    }

    public static class Junction
    {
        /// <summary>Ограничение шага напряжения перехода в итерациях Ньютона (как pnjlim в SPICE).</summary>
        public static double Limit(double vnew, double vold, double nvt, double vcrit, ref bool limited)
        {
            // Limits only above vcrit and only when the jump exceeds 2·nvt; smaller steps pass
            // unchanged.
            if (vnew > vcrit && Math.Abs(vnew - vold) > 2 * nvt)
            {
                if (vold > 0)
                {
                    // From forward bias the jump is compressed logarithmically, e.g. nvt 0.0257,
                    // vold 0.6, vnew 0.9 gives arg ≈ 12.7 and a new value of about 0.665 V.
                    double arg = 1 + (vnew - vold) / nvt;
                    vnew = arg > 0 ? vold + nvt * Math.Log(arg) : vcrit;
                }
                else
                {
                    // From zero or reverse bias the new value itself is taken logarithmically.
                    vnew = nvt * Math.Log(vnew / nvt);
                }
                limited = true;
            }
            return vnew;
        }

        public static double Vcrit(double nvt, double isat)
        {
            // Is is floored at 1e-30, so a zero saturation current cannot make the logarithm
            // infinite.
            return nvt * Math.Log(nvt / (Math.Sqrt(2) * Math.Max(1e-30, isat)));
        }
    }

    /// <summary>Диод: переход между Aj и K, последовательное сопротивление и ёмкость — отдельными элементами</summary>
    public class Diode : SimElement
    {
        public int A;
        public int K;
        /// <summary>
        /// Aj equals the anode until Setup inserts a separate junction node for Rs.
        /// </summary>
        public int Aj;
        public DiodeModel Model;
        public Diode(int anode, int cathode, DiodeModel m) { A = anode; K = cathode; Model = m; Aj = anode; }

        public override bool IsNonlinear { get { return true; } }

        public override void Setup(SimCircuit c)
        {
            // Последовательное сопротивление — через внутренний узел перехода
            if (Model.Rs > 1e-6)
            {
                // The node is split only when Rs exceeds 1 µΩ; otherwise the junction stamps
                // straight onto the anode.
                Aj = c.AddNode(Name + "#j");
                _rs = new Resistor(A, Aj, Model.Rs);
                _rs.Name = Name + "#rs"; _rs.Owner = Owner; _rs.Parent = this;
                c.Add(_rs);
            }
            // Ёмкость перехода между Aj и катодом
            if (Model.Cj > 0)
            {
                var cap = new global::SchemeEditor.Sim.Capacitor(Aj, K, Model.Cj);
                cap.Name = Name + "#cj"; cap.Owner = Owner; cap.Parent = this;
                c.Add(cap);
            }
        }

        /// <summary>
        /// After a reset, the next limited step starts from 0 V.
        /// </summary>
        public override void ResetLimits() { _vdOld = 0; }

        /// <summary>Ток и проводимость перехода при напряжении v.</summary>
        public static void Eval(DiodeModel m, double v, out double i, out double g)
        {
            double nvt = m.N * SimConst.Vt;
            double e = Smooth.Exp(v / nvt);
            // Current and conductance come from the same smoothed exponential, so g matches the
            // slope Newton needs.
            i = m.Is * (e - 1);
            g = m.Is * Smooth.ExpDeriv(v / nvt) / nvt;
            if (m.Bidirectional)
            {
                // Симметричный ограничитель — экспонента в обратную сторону
                double r = Smooth.Exp(-v / nvt);
                // A mirrored exponential makes the curve odd in v for symmetric parts.
                i -= m.Is * (r - 1);
                g += m.Is * Smooth.ExpDeriv(-v / nvt) / nvt;
            }
            if (m.BV > 0)
            {
                double nvt2 = m.NBV * SimConst.Vt;
                // The breakdown term grows as v falls below −BV and contributes about IBV at
                // exactly −BV.
                double term = -(v + m.BV) / nvt2;
                double eb = Smooth.Exp(term);
                i -= m.IBV * eb;
                g += m.IBV * Smooth.ExpDeriv(term) / nvt2;
                if (m.Bidirectional)
                {
                    // Встречный пробой — отсчитывается от положительного порога
                    double term2 = (v - m.BV) / nvt2;
                    i += m.IBV * Smooth.Exp(term2);
                    g += m.IBV * Smooth.ExpDeriv(term2) / nvt2;
                }
            }
        }

        public override void Stamp(SimContext c)
        {
            DiodeModel m = Model;
            double v = c.V(Aj) - c.V(K);
            double nvt = m.N * SimConst.Vt;
            bool lim = false;
            // The first iteration of a non-transient solve takes the raw node voltage, with no
            // limiting.
            if (c.Iteration > 0 || c.Mode == SimMode.Transient)
            {
                v = Junction.Limit(v, _vdOld, nvt, Junction.Vcrit(nvt, m.Is), ref lim);
                // Bidirectional parts are limited a second time in mirrored form, so large
                // negative jumps are also damped.
                if (m.Bidirectional) v = -Junction.Limit(-v, -_vdOld, nvt, Junction.Vcrit(nvt, m.Is), ref lim);
                if (m.BV > 0)
                {
                    double nvt2 = m.NBV * SimConst.Vt;
                    double arg = -(v + m.BV), argOld = -(_vdOld + m.BV);
                    // Breakdown limiting works in the shifted variable −(v+BV), so a jump deeper
                    // into breakdown is compressed like a forward step.
                    v = -Junction.Limit(arg, argOld, nvt2, Junction.Vcrit(nvt2, m.IBV), ref lim) - m.BV;
                }
            }
            if (lim) c.Limited = true;
            // The limited value, not the node voltage, becomes the reference for the next Stamp.
            _vdOld = v;

            double g, i;
            Eval(m, v, out i, out g);
            // Gmin is added in parallel, and the Norton source i − g·v makes the linear stamp
            // reproduce i exactly at v.
            g += c.Gmin;
            i += c.Gmin * v;
            c.G(Aj, K, g);
            c.Current(Aj, K, i - g * v);

            // Noise is added only in transient, for parts with BV set, once Accept has seen over 1
            // nA of reverse current; the NoiseSource is created once and keyed by Name.
            if (m.BV > 0 && c.Mode == SimMode.Transient && _ibr > 1e-9)
            {
                if (_noise == null) _noise = new NoiseSource(Name);
                c.Current(K, Aj, _noise.AvalancheCurrent(c.Time, _ibr, m.NoiseK));
            }
        }
        double _ibr;

        /// <summary>Запоминает обратный ток пробоя для лавинного шума стабилитрона</summary>
        public override void Accept(SimContext c)
        {
            _vd = c.V(Aj) - c.V(K);
            // Holds the reverse current magnitude only while reverse biased with BV set, and zero
            // otherwise.
            _ibr = Model.BV > 0 && _vd < 0 ? Math.Max(0, -JunctionCurrent(c)) : 0;
        }

        public double JunctionCurrent(SimContext c)
        {
            double i, g; Eval(Model, c.V(Aj) - c.V(K), out i, out g); return i;
        }

        double _vdOld, _vd;
        NoiseSource _noise;
        Resistor _rs;

        public override double ReadCurrent(SimContext c) { return JunctionCurrent(c); }
        public override double ReadVoltage(SimContext c) { return c.V(A) - c.V(K); }
        /// <summary>
        /// Uses terminal voltage, so the Rs drop is counted in the power.
        /// </summary>
        public override double ReadPower(SimContext c) { return ReadVoltage(c) * ReadCurrent(c); }
    }

    /// <summary>Фотодиод: фототок пропорционален освещённости</summary>
    public sealed class PhotoDiode : Diode
    {
        public double MaxPhotoCurrent = 5e-5; // ток при полной освещённости

        public PhotoDiode(int a, int k, DiodeModel m) : base(a, k, m) { }

        public override void Stamp(SimContext c)
        {
            base.Stamp(c);
            // Light adds current from cathode to junction, up to 50 µA at full light by default.
            c.Current(K, Aj, MaxPhotoCurrent * c.Env.Light);
        }
    }

    /// <summary>Туннельный диод: N-образная ВАХ Ip·(V/Vp)·exp(1−V/Vp) плюс обычный тепловой ток перехода</summary>
    public sealed class TunnelDiode : SimElement
    {
        public int A;
        public int K;

        public double Ip = 5e-3;
        public double Vp = 0.065;

        double _vOld;
        static readonly DiodeModel Thermal = new DiodeModel { Is = 1e-12, N = 1.2 };

        public TunnelDiode(int a, int k) { A = a; K = k; }

        public override bool IsNonlinear { get { return true; } }

        void Eval(double v, out double i, out double g)
        {
            double t = v / Vp;
            // g is the exact derivative of the peak term and turns negative above Vp, which gives
            // the negative-resistance region, e.g. at 2·Vp it is −Ip/Vp·e⁻¹.
            i = Ip * t * Math.Exp(1 - t);
            g = Ip / Vp * Math.Exp(1 - t) * (1 - t);
            double it, gt;
            Diode.Eval(Thermal, v, out it, out gt);
            i += it; g += gt;
        }

        public override void Stamp(SimContext c)
        {
            double v = c.V(A) - c.V(K);
            // Each step is clamped to 0.1 V from the previous one, and _vOld keeps the clamped
            // value across calls.
            if (Math.Abs(v - _vOld) > 0.1) { v = _vOld + Math.Sign(v - _vOld) * 0.1; c.Limited = true; }
            _vOld = v;
            double i, g; Eval(v, out i, out g);
            // A 1 nS parallel conductance is added on top of the curve's own slope.
            g += 1e-9;
            c.G(A, K, g);
            c.Current(A, K, i - g * v);
        }

        public override double ReadCurrent(SimContext c) { double i, g; Eval(c.V(A) - c.V(K), out i, out g); return i; }
        public override double ReadVoltage(SimContext c) { return c.V(A) - c.V(K); }
    }

    /// <summary>Фототранзистор: ток коллектора от освещённости или от светодиода оптопары</summary>
    public sealed class PhotoTransistor : BehavioralElement
    {
        public double MaxPhotoCurrent = 2e-3;

        /// <summary>
        /// Pins 2 and 3 start at node 0 and are replaced by the LED nodes in Setup when LedA is
        /// set.
        /// </summary>
        public PhotoTransistor(int collector, int emitter) { Pins = new[] { collector, emitter, 0, 0 }; }

        public override void Setup(SimCircuit c)
        {
            // В оптопаре выводы 2 и 3 — светодиод
            if (LedA >= 0) { Pins[2] = LedA; Pins[3] = LedK; }
        }

        public DiodeModel Led;
        public double Ctr = 1.0;
        public int LedA = -1, LedK = -1;

        protected override void Eval(SimContext c, double[] v, double[] i)
        {
            double photo;
            if (LedA >= 0 && Led != null)
            {
                // Фототок = ток светодиода × Ctr
                double iLed, gLed;
                Diode.Eval(Led, v[2] - v[3], out iLed, out gLed);
                // Only forward LED current counts, e.g. 10 mA at Ctr 1 gives 10 mA of
                // photocurrent.
                photo = Ctr * Math.Max(0, iLed);
            }
            else
            {
                photo = MaxPhotoCurrent * Math.Max(0, Math.Min(1, c.Env.Light));
            }
            double vce = v[0] - v[1];
            // Collector current rises toward photo as vce grows, reaching about 63 % at 0.12 V,
            // while negative vce leaves only the 1 nA/V leak.
            double i2 = photo * (1 - Math.Exp(-Math.Max(0, vce) / 0.12)) + vce * 1e-9;
            // The LED pins only sense voltage; this element draws no current through them.
            i[0] = i2; i[1] = -i2; i[2] = 0; i[3] = 0;
        }

        public override double ReadCurrent(SimContext c) { return PinCurrents(c)[0]; }
        public override double ReadVoltage(SimContext c) { return c.V(Pins[0]) - c.V(Pins[1]); }
    }

    /// <summary>Параметры биполярного транзистора и его предельные режимы</summary>
    public sealed class BjtModel
    {
        public string Name = "Q";
        public bool Pnp;
        public double Is = 1e-14;
        public double Bf = 200;
        public double Br = 5;
        public double Va = 80;
        public double Cbe;
        public double Cbc;
        public double MaxIc = 0.1;
        public double MaxVce = 45;
        public double MaxPower = 0.5;
        public double Bvebo = 8;
        public double Ibvebo = 1e-5;
        public double NoiseK = 3e7;
        /// <summary>
        /// Every field is a value or a string, so a clone can be edited independently.
        /// </summary>
        public BjtModel Clone() { return (BjtModel)MemberwiseClone(); }
    }
}
