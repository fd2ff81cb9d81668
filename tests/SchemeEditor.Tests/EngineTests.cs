/*
 * Engine tests through the simulator's own API: a DC operating point with a diode, an RC charge in
 * a transient run, LogicBlock outputs driven from the committed logic levels, a switching
 * converter powering up from zero, and a frequency meter counting again after a restart.
 */
using System;
using SchemeEditor.Sim;
using Xunit;

namespace SchemeEditor.Tests
{
    public class EngineTests
    {
        [Fact]
        public void DiodeAndResistorSettleAtForwardDropWithBalancedCurrents()
        {
            var c = new SimCircuit();
            int a = c.AddNode("in"), k = c.AddNode("k");
            var v1 = new VoltageSourceElement(a, 0, new DcWave(5), 0);
            var r = new Resistor(a, k, 1000);
            var d = new Diode(k, 0, SimParts.Diode("1N4148", ""));
            c.Add(v1); c.Add(r); c.Add(d);
            var e = new SimEngine(c);
            Assert.True(e.SolveDc(false), e.LastError);
            double vd = e.V(k);
            Assert.InRange(vd, 0.55, 0.75);
            double ir = (e.V(a) - vd) / 1000;
            Assert.Equal(ir, d.ReadCurrent(e.Ctx), 6);
            Assert.Equal(ir, Math.Abs(v1.ReadCurrent(e.Ctx)), 6);
        }

        [Fact]
        public void RcChargeFollowsTheExponential()
        {
            var c = new SimCircuit();
            int a = c.AddNode("in"), m = c.AddNode("mid");
            c.Add(new VoltageSourceElement(a, 0, new DcWave(10), 0));
            c.Add(new Resistor(a, m, 1000));
            c.Add(new Capacitor(m, 0, 1e-6));
            var e = new SimEngine(c);
            e.DtMax = 1e-5;
            Assert.True(e.BeginTransient(false));
            while (e.Time < 1e-3) Assert.True(e.Step(), e.LastError);
            double expected = 10 * (1 - Math.Exp(-e.Time / 1e-3));
            Assert.InRange(e.V(m), expected - 0.05, expected + 0.05);
        }

        /// <summary>Input source, one logic block and a 10 kΩ load on each output.</summary>
        private static SimEngine Logic(LogicKind kind, int inputs, int outputs, out VoltageSourceElement[] src, out int[] outs)
        {
            var c = new SimCircuit();
            src = new VoltageSourceElement[inputs];
            var ins = new int[inputs];
            outs = new int[outputs];
            for (int k = 0; k < inputs; k++)
            {
                ins[k] = c.AddNode("in" + k);
                src[k] = new VoltageSourceElement(ins[k], 0, new DcWave(0), 0);
                c.Add(src[k]);
            }
            for (int k = 0; k < outputs; k++)
            {
                outs[k] = c.AddNode("out" + k);
                c.Add(new Resistor(outs[k], 0, 10000));
            }
            c.Add(new LogicBlock { Kind = kind, Inputs = ins, Outputs = outs });
            return new SimEngine(c);
        }

        private static void Set(SimEngine e, VoltageSourceElement s, double v)
        {
            s.Wave = new DcWave(v);
            e.Disturb();
            Assert.True(e.SolveDc(true), e.LastError);
        }

        [Fact]
        public void NotGateDrivesItsLoadHighAndLow()
        {
            var e = Logic(LogicKind.Not, 1, 1, out var src, out var y);
            Assert.True(e.SolveDc(false), e.LastError);
            Assert.InRange(e.V(y[0]), 4.9, 5.0);
            Set(e, src[0], 5);
            Assert.InRange(e.V(y[0]), -0.01, 0.05);
        }

        [Fact]
        public void CounterChangesOnlyOnARisingClock()
        {
            // Inputs: CLK, RESET, EN (unwired reads enabled); outputs: the 4-bit count.
            var e = Logic(LogicKind.Counter, 1, 4, out var src, out var q);
            Assert.True(e.SolveDc(false), e.LastError);
            Assert.True(e.V(q[0]) < 0.1);
            Set(e, src[0], 5);
            Assert.True(e.V(q[0]) > 4.9);
            Set(e, src[0], 0);
            Assert.True(e.V(q[0]) > 4.9);
            Assert.True(e.V(q[1]) < 0.1);
            Set(e, src[0], 5);
            Assert.True(e.V(q[0]) < 0.1);
            Assert.True(e.V(q[1]) > 4.9);
        }

        /// <summary>
        /// Nothing stores energy, so the first step from zero is a DC solve that plain Newton
        /// cannot make, and the 1 MΩ load holds the output at its current knee afterwards.
        /// </summary>
        [Fact]
        public void SwitchingConverterOnALightLoadPowersUpFromZero()
        {
            var c = new SimCircuit();
            int bat = c.AddNode("bat"), o = c.AddNode("out");
            c.Add(new VoltageSourceElement(bat, 0, new DcWave(3.9), 0.15));
            c.Add(new SwitchingConverter(bat, 0, o, 0) { Vset = 5, ClampToInput = false });
            c.Add(new Resistor(o, 0, 1e6));
            var e = new SimEngine(c);
            Assert.True(e.BeginTransient(false));
            while (e.Time < 1e-2) Assert.True(e.Step(), e.LastError);
            Assert.InRange(e.V(o), 4.99, 5.01);
        }

        /// <summary>
        /// The run stops on a crest, so the meter's edge state is high when the bench restarts;
        /// the second run must still count the rise it starts with.
        /// </summary>
        [Fact]
        public void FrequencyMeterCountsTheSameRisesAfterARestart()
        {
            var c = new SimCircuit();
            int a = c.AddNode("a");
            c.Add(new VoltageSourceElement(a, 0, new SineWave(0, 1, 1000), 0));
            var fm = new FrequencyMeter(a, 0);
            c.Add(fm);
            var e = new SimEngine(c);
            long[] counts = new long[2];
            for (int run = 0; run < 2; run++)
            {
                Assert.True(e.BeginTransient(false));
                while (e.Time < 2.25e-3) Assert.True(e.Step(), e.LastError);
                counts[run] = fm.Count;
            }
            Assert.Equal(3, counts[0]);
            Assert.Equal(counts[0], counts[1]);
        }
    }
}
