/*
 * CoreS3 plugin tests without WPF and without a firmware: PbHub's register map through Transfer,
 * and the ECG module's UART packets on the circuit's EmuBus carrying the heart rate of the person
 * that the board publishes there and updates from the bench.
 */
using System;
using System.IO;
using SchemeEditor.CoreS3Emu;
using SchemeEditor.Sim;
using Xunit;

namespace SchemeEditor.Tests
{
    public class CoreS3Tests
    {
        /// <summary>
        /// Tests index node n at X[n - 1]; node 0 is ground and gets no slot, so X has one entry
        /// fewer than NodeCount.
        /// </summary>
        private static SimContext Context(SimCircuit c)
        {
            return new SimContext { Circuit = c, X = new double[c.NodeCount - 1], Mode = SimMode.Transient };
        }

        [Fact]
        public void PbHubWritesDriveTheChannelPinsAndReadsSenseThem()
        {
            var c = new SimCircuit();
            int rail = c.AddNode("3v3"), a = c.AddNode("a"), b = c.AddNode("b");
            var u = new M5I2cUnit { Kind = "pbhub" };
            u.Io[0, 0] = new PbHubPin(0, 0, a, rail, 0);
            u.Io[1, 1] = new PbHubPin(1, 1, b, rail, 0);
            var hub = new PbHubModule(u);
            SimContext ctx = Context(c);
            // Node voltages are written straight into X with no solve, so each Transfer reads
            // exactly these values, with the 3.3 V rail as the reference.
            ctx.X[rail - 1] = 3.3; ctx.X[a - 1] = 3.0; ctx.X[b - 1] = 1.2;
            var none = new byte[0];

            Assert.Equal(0, hub.Transfer(ctx, new byte[] { 0x40, 1 }, none));         // channel 0 IO0 high
            Assert.Equal(1, u.Io[0, 0].Duty);
            Assert.True(hub.Changed);
            // Changed is cleared by hand so the repeated write below can show that rewriting the
            // same level does not raise it again.
            hub.Changed = false;
            hub.Transfer(ctx, new byte[] { 0x40, 1 }, none);
            Assert.False(hub.Changed);                                                 // nothing new to solve
            hub.Transfer(ctx, new byte[] { 0x53, 51 }, none);                          // channel 1 IO1 PWM 51/255
            // 51 / 255 = 0.2.
            Assert.Equal(0.2, u.Io[1, 1].Duty, 6);
            hub.Transfer(ctx, new byte[] { 0x5D, 90 }, none);                          // servo at 90°: 1.5 ms of 20
            // A 1.5 ms pulse in a 20 ms period gives a duty of 1.5 / 20 = 0.075; a 20 ms period is
            // 50 Hz.
            Assert.Equal(0.075, u.Io[1, 1].Duty, 6);
            Assert.Equal(50, u.Io[1, 1].PwmHz);

            var r = new byte[2];
            // Node a holds 3.0 V, so the read answers 1 and leaves Duty at -1.
            hub.Transfer(ctx, new byte[] { 0x44 }, r);                                 // reading turns the pin into an input
            Assert.Equal(-1, u.Io[0, 0].Duty);
            Assert.Equal(1, r[0]);
            hub.Transfer(ctx, new byte[] { 0x46 }, r);                                 // 3.0 of 3.3 V, 12 bits, low byte first
            // 3.0 / 3.3 × 4095 ≈ 3722.7, which rounds to 3723; the two bytes are joined low byte
            // first.
            Assert.Equal(3723, r[0] | r[1] << 8);
            hub.Transfer(ctx, new byte[] { 0x55 }, r);
            Assert.Equal(0, r[0]);
        }

        [Fact]
        public void PbHubAnswersZerosOffTheMapAndItsAddressAtFF()
        {
            var u = new M5I2cUnit { Kind = "pbhub" };
            var hub = new PbHubModule(u);
            var c = new SimCircuit();
            c.AddNode("x");
            var r = new byte[] { 7, 7 };
            // Both bytes were 7 before the read, so getting zeros shows that an unmapped register
            // overwrites the whole buffer.
            hub.Transfer(Context(c), new byte[] { 0x90 }, r);                          // between the 0x80 and 0xA0 blocks
            Assert.Equal(new byte[] { 0, 0 }, r);
            // Setting r[0] back to 7 makes the next check show that the unwired channel wrote
            // zeros.
            r[0] = 7;
            hub.Transfer(Context(c), new byte[] { 0x46 }, r);                          // channel 0 has no pin wired
            Assert.Equal(new byte[] { 0, 0 }, r);
            hub.Transfer(Context(c), new byte[] { 0xFF }, r);
            Assert.Equal(0x61, r[0]);
        }

        [Fact]
        public void EcgPacketsOnTheBusCarryTheHeartRateOfThePersonAtTheBoard()
        {
            var c = new SimCircuit();
            int v5 = c.AddNode("5v"), txd = c.AddNode("txd"), ra = c.AddNode("ra"), la = c.AddNode("la");
            // The firmware path does not exist, yet the board still publishes its Human on the
            // bus, as the check after the loop shows.
            var board = new EmulatedCoreS3("U1", Path.Combine(Path.GetTempPath(), "нет такой прошивки"), Path.GetTempPath());
            var ecg = new EcgUartSampler { V5 = v5, Gnd = 0, Txd = txd, Ra = ra, La = la, LeadsWired = true };
            c.Add(board); c.Add(ecg);
            c.Setup();
            SimContext ctx = Context(c);
            ctx.X[v5 - 1] = 5; ctx.X[la - 1] = 0.001;                                   // electrodes on the skin
            ctx.Env.HeartRate = 72;
            ecg.InitTransient(ctx, false);
            byte[] last = null;
            // 3001 steps of 2 ms cover 6 s with ctx.Time set by hand and no engine. The board runs
            // before the sampler on each step, Take drains the bytes on txd, and last keeps only
            // the most recent batch that was not null.
            for (int i = 0; i <= 3000; i++)
            {
                ctx.Time = i * 0.002;
                board.Accept(ctx);
                ecg.Accept(ctx);
                byte[] d = EmuBus.For(c).Take(txd);
                if (d != null) last = d;
            }
            Assert.Same(board.Human, EmuBus.For(c).Human);
            // The batch splits into whole 11-byte packets. The last packet must begin with 0xAA,
            // end with 0xEF and have byte 8 equal to 1, and byte 9 must stay within 72 ± 6.
            Assert.Equal(0, last.Length % 11);
            byte[] pk = new byte[11];
            Array.Copy(last, last.Length - 11, pk, 0, 11);
            Assert.Equal(0xAA, pk[0]);
            Assert.Equal(0xEF, pk[10]);
            Assert.Equal(1, pk[8]);
            Assert.InRange(pk[9], 66, 78);
        }
    }
}
