/*
 * Solver, power load, part marking and value tests: a linear circuit whose first Newton pass is
 * clamped, a non-polar PowerLoad fed with either sign, a gated PowerLoad with its control on
 * ground, part markings that contain a shorter marking of another family, negative regulator
 * markings of the L and M series, and spelled-out units in values.
 */
using SchemeEditor.Sim;
using Xunit;

namespace SchemeEditor.Tests
{
    public class SolverPartsAndValuesTests
    {
        [Fact]
        public void ResistiveDividerSolvesExactlyEvenWhenTheFirstPassIsClamped()
        {
            // 12 V caps a Newton step at 6.8 V, below the top node's 12 V.
            var c = new SimCircuit();
            int top = c.AddNode("top"), mid = c.AddNode("mid");
            c.Add(new VoltageSourceElement(top, 0, new DcWave(12), 0));
            c.Add(new Resistor(top, mid, 1000));
            c.Add(new Resistor(mid, 0, 1000));
            var e = new SimEngine(c);
            Assert.True(e.SolveDc(false), e.LastError);
            Assert.Equal(12, e.V(top), 6);
            Assert.Equal(6, e.V(mid), 4);
        }

        [Fact]
        public void NonPolarLoadDrawsTheSameAtEitherSign()
        {
            double[] drawn = new double[2];
            for (int k = 0; k < 2; k++)
            {
                var c = new SimCircuit();
                int a = c.AddNode("a");
                c.Add(new VoltageSourceElement(a, 0, new DcWave(k == 0 ? 12 : -12), 0));
                var load = new PowerLoad(a, 0) { Current = 0.1, Power = 1, Vmin = 6, Polar = false };
                c.Add(load);
                var e = new SimEngine(c);
                Assert.True(e.SolveDc(false), e.LastError);
                drawn[k] = load.ReadCurrent(e.Ctx);
            }
            Assert.Equal(0.1 + 1.0 / 12, drawn[0], 3);
            Assert.Equal(drawn[0], -drawn[1], 6);
        }

        [Fact]
        public void GatedLoadStaysOffWithItsControlOnGround()
        {
            // Control is a node number, -1 when unwired; node 0 is ground, which holds the load off.
            double[] drawn = new double[2];
            for (int k = 0; k < 2; k++)
            {
                var c = new SimCircuit();
                int a = c.AddNode("a"), en = c.AddNode("en");
                c.Add(new VoltageSourceElement(a, 0, new DcWave(12), 0));
                c.Add(new VoltageSourceElement(en, 0, new DcWave(5), 0));
                var load = new PowerLoad(a, 0) { Current = 0.1, Vmin = 6, Control = k == 0 ? en : 0 };
                c.Add(load);
                var e = new SimEngine(c);
                Assert.True(e.SolveDc(false), e.LastError);
                drawn[k] = load.ReadCurrent(e.Ctx);
            }
            Assert.Equal(0.1, drawn[0], 3);
            Assert.Equal(0, drawn[1], 3);
        }

        [Fact]
        public void MarkingsHoldingAShorterMarkingGetTheirOwnFamily()
        {
            foreach (string kd in new[] { "КД226", "КД202", "КД212" })
                Assert.Equal("1N4007", SimParts.Diode(kd, "").Name);
            Assert.Equal("германиевый", SimParts.Diode("Д2Б", "").Name);
            Assert.Equal("1N4148", SimParts.Diode("1SS133", "").Name);
            Assert.Equal("1N4148", SimParts.Diode("1SS355", "").Name);
            Assert.Equal(19, SimParts.Fet("IRF5305", true, false, false).MaxId);
        }

        [Fact]
        public void NegativeRegulatorMarkingsReadTheirVoltageAfterTheSeriesLetter()
        {
            foreach (string marking in new[] { "79L12", "79M12" })
            {
                var reg = new LinearRegulator(1, 2, 0);
                SimParts.Regulator(marking, reg);
                Assert.Equal(-12, reg.Sign * reg.Vset);
            }
        }

        [Fact]
        public void SpelledOutUnitsKeepTheirUnitAndScale()
        {
            Assert.Equal(5, SimValue.ParseUnit("5 ватт", "W", 0));
            Assert.Equal(50, SimValue.ParseUnit("50 Герц", "Hz", 0));
            Assert.Equal(0.01, SimValue.ParseUnit("10 мГенри", "H", 0), 9);
            Assert.Equal(2, SimValue.Parse("2 Генри", 0));
        }
    }
}
