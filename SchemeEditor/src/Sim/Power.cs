/*
 * Behavioural power-management parts that compute pin currents from the pin voltages in Eval.
 * ChargeController and BatteryProtect keep an on/off flag that Eval only reads. CommitEvent, run
 * after a solution, compares the battery or input voltage with hysteresis thresholds, flips the
 * flag and returns true only when it changed. LiCharger holds no state and derives its current
 * purely from the input and battery voltages.
 */
namespace SchemeEditor.Sim
{
    /// <summary>Контроллер заряда от солнечной панели: заряд до 14,4 В током до MaxCharge,
    /// нагрузка отключается ниже 11 В и включается снова выше 12,6 В.</summary>
    public sealed class ChargeController : BehavioralElement, ISwitchable
    {
        public int PanelP, PanelM, BatP, BatM, LoadP, LoadM;
        /// <summary>
        /// With the load on, it stays on while the battery is above Voff; once off, it needs more
        /// than Von, so the 1.6 V gap stops the switch toggling as the battery sags under load.
        /// </summary>
        public double MaxCharge = 20.0, Vfull = 14.4, Voff = 11.0, Von = 12.6;
        public bool LoadOn = true;

        public ChargeController(int pp, int pm, int bp, int bm, int lp, int lm)
        { PanelP = pp; PanelM = pm; BatP = bp; BatM = bm; LoadP = lp; LoadM = lm; Pins = new[] { pp, pm, bp, bm, lp, lm }; }

        /// <summary>
        /// Adds two 5 mΩ resistors tying the panel and load negatives to the battery negative,
        /// named with a #gnd suffix and parented to this element.
        /// </summary>
        public override void Setup(SimCircuit c)
        {
            // Минусы панели и нагрузки соединены с минусом батареи малым сопротивлением
            foreach (var r in new SimElement[] { new Resistor(PanelM, BatM, 0.005), new Resistor(LoadM, BatM, 0.005) })
            { r.Name = Name + "#gnd"; r.Owner = Owner; r.Parent = this; c.Add(r); }
        }

        protected override void Eval(SimContext c, double[] v, double[] i)
        {
            double vP = v[0] - v[1], vB = v[2] - v[3];
            const int n = 6;
            // Every entry is cleared first because only pins 0, 2, 3 and 4 are written below; pins
            // 1 and 5 stay zero.
            for (int k = 0; k < n; k++) i[k] = 0;

            // Зарядка идёт, только если панель выше батареи и выше 2 В
            double dc = Smooth.Pos((vP - vB - 0.3) / 0.05, 1e-4) * Smooth.Step(vP, 2.0, 0.2);
            // The first factor grows with how far the panel exceeds the battery plus 0.3 V; the
            // product is then limited by MaxCharge and multiplied by a step in Vfull − vB so
            // charging stops near Vfull.
            dc = Smooth.Limit(dc, MaxCharge, 0.02) * Smooth.Step(Vfull - vB, 0, 0.03);

            // Нагрузка: ключ между плюсом батареи и выходом
            double g = LoadOn ? (v[2] - v[4]) / 0.01 : (v[2] - v[4]) * 1e-9;
            // Собственное потребление контроллера от батареи
            double q = 0.01 * Smooth.Step(vB, 6.0, 0.3);

            // Panel plus supplies dc and battery plus takes it back together with the load and
            // self-draw currents, while load plus and battery minus return g and q, so the entries
            // sum to zero.
            i[0] += dc;           // панель +
            i[2] += -dc + g + q;  // батарея +
            i[4] += -g;           // нагрузка +
            i[3] -= q;            // батарея −
        }

        bool Wants(SimContext c)
        {
            double vB = c.V(BatP) - c.V(BatM);
            // E.g. a battery at 11.5 V keeps the load on if it is on, but leaves it off if it is
            // off, because 11.5 is below Von.
            return LoadOn ? vB > Voff : vB > Von;
        }

        public override bool CommitEvent(SimContext c)
        {
            bool w = Wants(c);
            // Returns true only when the flag actually flips.
            if (w == LoadOn) return false;
            LoadOn = w;
            return true;
        }

        /// <summary>
        /// State 1 means load on; any nonzero assignment turns it on.
        /// </summary>
        public int State { get { return LoadOn ? 1 : 0; } set { LoadOn = value != 0; } }
        public int StateCount { get { return 2; } }
        public bool Momentary { get { return false; } }
        public string StateName(int s) { return s != 0 ? "нагрузка включена" : "нагрузка отключена"; }

        public override double ReadCurrent(SimContext c) { return PinCurrents(c)[0]; } // ток заряда от панели
        public override double ReadVoltage(SimContext c) { return c.V(BatP) - c.V(BatM); }
    }

    /// <summary>Зарядное устройство Li-Po: от входа 5 В до 4,2 В током до Iset, вывод статуса тянет ток во время заряда.</summary>
    public sealed class LiCharger : BehavioralElement
    {
        public LiCharger(int vin, int bat, int stat, int gnd)
        {
            Pins = new[] { vin, bat, stat, gnd };
        }

        public double Iset = 0.5, Vfull = 4.2;

        protected override void Eval(SimContext c, double[] v, double[] i)
        {
            double vin = v[0] - v[3], vb = v[1] - v[3];
            // dc gates both the charge current and a fixed 1 mA drawn from vin; it requires vin
            // about 0.3 V above the battery and above 4 V.
            double dc = Smooth.Step(vin - vb, 0.3, 0.05) * Smooth.Step(vin, 4.0, 0.1);
            // Current is roughly the smaller of Iset and a term that falls to zero at Vfull, e.g.
            // vb 4.15 V gives a 1 A term so Iset 0.5 A wins, and 4.19 V gives 0.2 A.
            double iout = dc * Smooth.Min(Iset, Smooth.Pos((Vfull - vb) / 0.05, 1e-4), 1e-3);
            // The status pin conducts through 100 Ω only while iout is above about 10 % of Iset,
            // so it goes quiet as charging tapers.
            double led = Smooth.Step(iout, Iset * 0.1, Iset * 0.02) * (v[2] - v[3]) / 100.0;
            // Input supplies the charge current plus 1 mA, and ground returns the 1 mA and the
            // status current, so the four entries sum to zero.
            i[0] = iout + 1e-3 * dc; i[1] = -iout; i[2] = led; i[3] = -led - 1e-3 * dc;
        }

        public override double ReadCurrent(SimContext c) { return -PinCurrents(c)[1]; }
        public override double ReadVoltage(SimContext c) { return c.V(Pins[1]) - c.V(Pins[3]); }
    }

    /// <summary>Защита батареи от глубокого разряда: ключ между входом и выходом размыкается ниже 10,5 В
    /// и замыкается снова выше 12 В; при входе выше 18 В пороги удваиваются.</summary>
    public sealed class BatteryProtect : BehavioralElement
    {
        public int Gnd;
        public BatteryProtect(int input, int output, int gnd)
        {
            In = input;
            OutPin = output;
            Gnd = gnd;
            Pins = new[] { input, output, gnd };
        }

        public bool On = true;

        protected override void Eval(SimContext c, double[] v, double[] i)
        {
            // vin is the drop from input to output across the switch, while vinx is input to
            // ground and gates the self-draw.
            double vin = v[0] - v[1], vinx = v[0] - v[2];
            // 3 mΩ when closed, 1 GΩ when open.
            double g = On ? vin / 0.003 : vin * 1e-9;
            // A 1.5 mA self-draw once the input to ground passes about 5 V.
            double q = 1.5e-3 * Smooth.Step(vinx, 5, 0.3);
            i[0] = g + q; i[1] = -g; i[2] = -q;
        }

        bool Wants(SimContext c)
        {
            double vin = c.V(In) - c.V(Gnd);
            // Above 18 V the thresholds double, so a 24 V input opens below 21 V and recloses
            // above 24 V; this check uses In to Gnd, not the in-to-out drop that Eval uses.
            int cells = vin > 18.0 ? 2 : 1;
            return On ? vin > 10.5 * cells : vin > 12.0 * cells;
        }

        public override bool CommitEvent(SimContext c)
        {
            bool w = Wants(c);
            if (w == On) return false;
            On = w;
            return true;
        }

        public int In, OutPin;

        public override double ReadCurrent(SimContext c) { return -PinCurrents(c)[1]; }
        public override double ReadVoltage(SimContext c) { return c.V(In) - c.V(Gnd); }
    }
}
