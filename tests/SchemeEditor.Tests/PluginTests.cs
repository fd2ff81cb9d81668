/*
 * Plugin logic that needs neither WPF nor the native emulators: the avrdude plan for every Arduino
 * board (ArduinoFlasher.MakePlan), the copy of a firmware file into the Arduino firmware folder
 * (ArduinoFirmware.CopyToEditor), the esptool plan for merged and split ESP32-S3 images
 * (FirmwareFlasher.Plan), the sketch cache key following every edit of a sketch
 * (EmuFirmware.SketchKey), and the SDK thermistor's resistance at two temperatures on the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SchemeEditor.ArduinoEmu;
using SchemeEditor.Esp32Emu;
using SchemeEditor.Sim;
using SchemeEditor.Sim.Emu;
using SdkExamples;
using Xunit;

namespace SchemeEditor.Tests
{
    /// <summary>
    /// The tests share no state: each test that touches files makes its own temporary folder
    /// through InTemp, so Theory rows and Facts can run in any order.
    /// </summary>
    public class PluginTests
    {
        /// <summary>Runs the body in a fresh temporary folder and removes it afterwards.</summary>
        private static void InTemp(Action<string> body)
        {
            // CreateTempSubdirectory makes a new, uniquely named folder under the system temp
            // path, so concurrent tests never see each other's files.
            string dir = Directory.CreateTempSubdirectory("plugins-").FullName;
            // The recursive delete in finally removes the folder even when an assertion in the
            // body throws, and takes with it every file Put wrote there.
            try { body(dir); }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>Writes a file whose first byte is the given one (0xE9 marks an ESP image).</summary>
        private static string Put(string dir, string name, byte first)
        {
            string path = Path.Combine(dir, name);
            // Only the first byte changes between calls and the seven bytes after it are fixed, so
            // a test that tells two writes apart reads byte 0.
            File.WriteAllBytes(path, new byte[] { first, 3, 2, 0x4F, 0, 0, 0, 0 });
            return path;
        }

        /// <summary>
        /// Each row gives a board index and the bootloader flag, then the expected mcu, programmer,
        /// baud and 1200-baud touch. Board 1, for example, gets 115200 baud, but 57600 when
        /// oldBootloader is true.
        /// </summary>
        [Theory]
        [InlineData(0, false, "atmega328p", "arduino", 115200, false)]
        [InlineData(1, false, "atmega328p", "arduino", 115200, false)]
        [InlineData(1, true, "atmega328p", "arduino", 57600, false)]
        [InlineData(2, false, "atmega328p", "arduino", 57600, false)]
        [InlineData(3, true, "atmega328p", "arduino", 57600, false)]
        [InlineData(4, false, "atmega2560", "wiring", 115200, false)]
        [InlineData(5, false, "atmega32u4", "avr109", 57600, true)]
        [InlineData(6, false, "atmega32u4", "avr109", 57600, true)]
        public void ArduinoFlashPlanFollowsTheBoard(int board, bool oldBootloader, string mcu, string programmer, int baud, bool touch)
        {
            InTemp(dir =>
            {
                // The file starts with ':', as an Intel hex record does, and the plan must keep
                // this exact path with format "i".
                string hex = Put(dir, "blink.ino.hex", (byte)':');
                string error;
                ArduinoFlasher.Plan p = ArduinoFlasher.MakePlan(board, hex, oldBootloader, out error);
                Assert.Null(error);
                Assert.Equal(mcu, p.Mcu);
                Assert.Equal(programmer, p.Programmer);
                Assert.Equal(baud, p.Baud);
                Assert.Equal(touch, p.Touch1200);
                Assert.Equal("i", p.Format);
                Assert.Equal(hex, p.File);
            });
        }

        [Fact]
        public void ArduinoFlashPlanSwapsTheBootloaderImageAndRefusesWhatAvrdudeCannotWrite()
        {
            InTemp(dir =>
            {
                string error;
                // At first only the with_bootloader image exists, so MakePlan returns null and the
                // error holds the expected word.
                string both = Put(dir, "blink.ino.with_bootloader.hex", (byte)':');
                Assert.Null(ArduinoFlasher.MakePlan(0, both, false, out error));
                Assert.Contains("загрузчик", error);
                string plain = Put(dir, "blink.ino.hex", (byte)':');
                // Once the plain blink.ino.hex sits beside it, the same request for the
                // with_bootloader file is planned against the plain file instead.
                Assert.Equal(plain, ArduinoFlasher.MakePlan(0, both, false, out error).File);
                // An ELF file on board 4, starting with 0x7F, is planned with format "e" rather
                // than "i".
                Assert.Equal("e", ArduinoFlasher.MakePlan(4, Put(dir, "blink.ino.ELF", 0x7F), false, out error).Format);
                // A .txt file whose first byte is 0 is refused, and some error text is set.
                Assert.Null(ArduinoFlasher.MakePlan(0, Put(dir, "blink.txt", 0), false, out error));
                Assert.NotNull(error);
                // Board 7 lies past the indices 0 to 6 that the Theory covers, and MakePlan
                // rejects it with this message.
                Assert.Null(ArduinoFlasher.MakePlan(7, plain, false, out error));
                Assert.Equal("неизвестная плата", error);
                // A path with no file behind it gets its own message, which is checked word for
                // word.
                Assert.Null(ArduinoFlasher.MakePlan(0, Path.Combine(dir, "none.hex"), false, out error));
                Assert.Equal("файл прошивки не найден", error);
            });
        }

        [Fact]
        public void ArduinoCopyToEditorReplacesAnOlderCopyOfABin()
        {
            InTemp(dir =>
            {
                // The GUID keeps this name apart from any other file in the firmware folder. That
                // folder lies outside the temporary one, so InTemp does not clean it and the
                // finally below deletes the copy.
                string name = "copy-" + Guid.NewGuid().ToString("N") + ".bin";
                // kept is the path CopyToEditor must return: the source file name placed under
                // FirmwareFolder.
                string kept = Path.Combine(ArduinoFirmware.FirmwareFolder, name);
                try
                {
                    string src = Put(dir, name, 1);
                    Assert.Equal(kept, ArduinoFirmware.CopyToEditor(src));
                    // The second copy, under the same name, must replace the first one, which is
                    // why byte 0 of kept reads 2 and not 1.
                    Put(dir, name, 2);                                                  // rebuilt
                    Assert.Equal(kept, ArduinoFirmware.CopyToEditor(src));
                    Assert.Equal(2, File.ReadAllBytes(kept)[0]);
                }
                finally { File.Delete(kept); }
            });
        }

        [Fact]
        public void Esp32FlashPlanWritesAMergedImageAloneFromZero()
        {
            InTemp(dir =>
            {
                // A bootloader image sits beside the merged one, yet the plan must hold only the
                // merged file, at address 0.
                string merged = Put(dir, "app.ino.merged.bin", 0xE9);
                Put(dir, "app.ino.bootloader.bin", 0xE9);
                string error;
                List<KeyValuePair<uint, string>> plan = FirmwareFlasher.Plan(merged, out error);
                Assert.Null(error);
                Assert.Equal(new[] { new KeyValuePair<uint, string>(0, merged) }, plan);
            });
        }

        [Fact]
        public void Esp32FlashPlanPutsSplitImagesAtTheirAddresses()
        {
            InTemp(dir =>
            {
                // Of these four parts of one build, only the app and the bootloader start with
                // 0xE9. The partition table starts with 0xAA and boot_app0 with 0.
                string app = Put(dir, "app.ino.bin", 0xE9);
                string boot = Put(dir, "app.ino.bootloader.bin", 0xE9);
                string parts = Put(dir, "app.ino.partitions.bin", 0xAA);
                string otadata = Put(dir, "boot_app0.bin", 0);
                string error;
                // Planning from app.ino.bin finds the other parts by name and lists them by
                // address: bootloader 0x0, partitions 0x8000, otadata 0xE000 and app 0x10000.
                List<KeyValuePair<uint, string>> plan = FirmwareFlasher.Plan(app, out error);
                Assert.Null(error);
                Assert.Equal(new[]
                {
                    new KeyValuePair<uint, string>(0x0000, boot),
                    new KeyValuePair<uint, string>(0x8000, parts),
                    new KeyValuePair<uint, string>(0xE000, otadata),
                    new KeyValuePair<uint, string>(0x10000, app),
                }, plan);
                // An .elf is flashed through the .bin of the same build.
                Assert.Equal(plan, FirmwareFlasher.Plan(Put(dir, "app.ino.elf", 0x7F), out error));
            });
        }

        [Fact]
        public void Esp32FlashPlanRefusesFilesThatAreNoEspImage()
        {
            InTemp(dir =>
            {
                string error;
                // A .bin whose first byte is 'h' lacks the 0xE9 mark, and the error text mentions
                // 0xE9.
                Assert.Null(FirmwareFlasher.Plan(Put(dir, "notes.bin", (byte)'h'), out error));
                Assert.Contains("0xE9", error);
                // An .elf with no .bin of the same build beside it yields no plan.
                Assert.Null(FirmwareFlasher.Plan(Put(dir, "lone.elf", 0x7F), out error));
                Assert.Contains(".elf", error);
                Assert.Null(FirmwareFlasher.Plan(Path.Combine(dir, "none.bin"), out error));
                Assert.Equal("образ прошивки не найден", error);
            });
        }

        [Fact]
        public void SketchKeyChangesWhenAnyOfTheSketchSourcesIsEdited()
        {
            // SketchFolder takes "Blink.INO" as a sketch, so an edit of it must give a new build.
            InTemp(dir =>
            {
                // The upper-case extension checks that SketchFolder matches the extension without
                // regard to case.
                string ino = Path.Combine(dir, "Blink.INO");
                File.WriteAllText(ino, "void setup() {}\nvoid loop() {}\n");
                Assert.Equal(dir, EmuFirmware.SketchFolder(ino));
                // The folder, the board line and the null third argument stay the same in all
                // three calls, so only the files in the folder differ between the keys.
                string key = EmuFirmware.SketchKey(dir, "arduino:avr:uno\n", null);
                File.AppendAllText(ino, "int x;\n");
                string edited = EmuFirmware.SketchKey(dir, "arduino:avr:uno\n", null);
                Assert.NotEqual(key, edited);
                // A header the sketch includes counts as much as the sketch itself.
                File.WriteAllText(Path.Combine(dir, "pins.hpp"), "#define LED 13\n");
                // Adding pins.hpp to the sketch folder changes the key again, after the edit to
                // Blink.INO already changed it once.
                Assert.NotEqual(edited, EmuFirmware.SketchKey(dir, "arduino:avr:uno\n", null));
            });
        }

        [Fact]
        public void SdkThermistorFallsFromR25AsItWarms()
        {
            // 5 V over 10 kΩ and the thermistor (R25 = 10 kΩ, B = 3950 K): half the supply at
            // 25 °C; at 50 °C the thermistor is 10 kΩ·exp(3950·(1/323.15 − 1/298.15)) ≈ 3588 Ω.
            var c = new SimCircuit();
            // Node 0 is ground, a is the 5 V supply node, and m is the midpoint where the resistor
            // meets the thermistor.
            int a = c.AddNode("in"), m = c.AddNode("mid");
            c.Add(new VoltageSourceElement(a, 0, new DcWave(5), 0));
            c.Add(new Resistor(a, m, 10000));
            // The thermistor gets only its two nodes, so its resistance comes from its own
            // settings. The 2.5 V asserted at m shows it equals the 10 kΩ resistor at the starting
            // temperature.
            var ntc = new NtcElement(m, 0);
            c.Add(ntc);
            var e = new SimEngine(c);
            Assert.True(e.SolveDc(false), e.LastError);
            Assert.Equal(2.5, e.V(m), 3);
            // With 2.5 V across the 10 kΩ, the current is 2.5 / 10000 = 0.25 mA, checked to six
            // decimal places.
            Assert.Equal(2.5 / 10000, ntc.ReadCurrent(e.Ctx), 6);
            // The temperature is changed on the engine's shared context. Disturb comes between
            // that change and the second solve, which passes true where the first passed false.
            e.Ctx.Env.TemperatureC = 50;
            e.Disturb();
            Assert.True(e.SolveDc(true), e.LastError);
            // The new divider gives 5 · 3588 / 13588 ≈ 1.320 V, checked to two decimal places,
            // well below the 2.5 V at the start.
            Assert.Equal(5 * 3588.0 / 13588.0, e.V(m), 2);
        }
    }
}
