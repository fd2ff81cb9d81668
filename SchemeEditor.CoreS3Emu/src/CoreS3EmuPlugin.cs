/*
 * Replaces the bench models of six part kinds with builders that tie them to the emulator's
 * per-circuit bus: the board, the serial heart module, the strap, the I2C pulse sensor, the IR LED
 * and the phototransistor. Register must run first: it prepares the firmware folder and installs
 * the builders. Each builder then runs for one placed part and usually creates the built-in model
 * before adding helper elements on top of it. The board builder chooses a firmware path and checks
 * that the native runtime library exists. It then creates one McuPin for each symbol pin named G
 * plus digits and collects them in the board's PinList.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using SchemeEditor.Svg;

namespace SchemeEditor.CoreS3Emu
{
    /// <summary>Эмулятор M5Stack CoreS3 как плагин стенда: скетч Arduino идёт «в ногу» со стендом.
    /// Прошивку берут из папки firmware рядом с плагином или из поля «Прошивка» на схеме.
    /// Папка скетча собирается сама при пуске стенда (arduino-cli), готовая сборка кэшируется.</summary>
    public sealed class CoreS3EmuPlugin : SchemeEditor.Sim.IBenchPlugin
    {
        public string Name { get { return "Эмулятор M5Stack CoreS3"; } }

        /// <summary>
        /// The folder sits next to the plugin assembly. If the assembly directory is null, it falls
        /// back to a "firmware" folder relative to the current directory.
        /// </summary>
        public static string FirmwareFolder
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(CoreS3EmuPlugin).Assembly.Location) ?? ".", "firmware"); }
        }

        public void Register()
        {
            // The folder is created, with its explanatory text, before the builders are installed,
            // so it already exists by the time any board builder looks inside it.
            SchemeEditor.Sim.Emu.EmuFirmware.EnsureFolder(FirmwareFolder, "Прошивки для эмулятора CoreS3 на стенде редактора схем.\r\n\r\nКладите сюда папку скетча Arduino (с .ino внутри), отдельный .ino или готовую .dll эмулятора.\r\nЕсли у CoreS3 на схеме поле «Прошивка» пустое — загружается прошивка отсюда (если их несколько — самая свежая).\r\nВ поле «Прошивка» можно писать просто имя отсюда: Oneirograph3, Oneirograph3.ino, my.dll.\r\nСкетч собирается сам при пуске стенда (нужны arduino-cli и Visual Studio), готовая сборка кэшируется.\r\n");
            SchemeEditor.Sim.SimRegistry.Override("mod-m5-cores3", BuildCoreS3);
            SchemeEditor.Sim.SimRegistry.Override("mod-m5-ecg", BuildEcg);
            SchemeEditor.Sim.SimRegistry.Override("mod-hr-strap", BuildStrap);
            SchemeEditor.Sim.SimRegistry.Override("mod-max30102", BuildMax30102);
            SchemeEditor.Sim.SimRegistry.Override("d-led-ir", BuildIrLed);
            SchemeEditor.Sim.SimRegistry.Override("t-photo", BuildPhoto);
        }

        /// <summary>Модуль MAX30102 на шине I2C стенда: прошивка CoreS3 находит его по адресу 0x57.</summary>
        static bool BuildMax30102(SchemeEditor.Sim.PartBuild b)
        {
            // If the built-in model cannot be created, the part is left without the sensor module
            // and false is returned.
            if (!SchemeEditor.Sim.SimRegistry.CreateBuiltIn("mod-max30102", b)) return false;
            Max30102Element el = b.Add(new Max30102Element());
            el.Helper = true;
            Max30102Module m = el.Module;
            // SDA and SCL are read only when they are wired; otherwise -1 stands in place of a
            // node. Power and ground are always looked up.
            m.Sda = b.Connected("SDA") ? b.Pin("SDA") : -1;
            m.Scl = b.Connected("SCL") ? b.Pin("SCL") : -1;
            m.V5 = b.Pin("VIN"); m.Gnd = b.Pin("GND");
            m.Title = b.Des + " MAX30102";
            // This appends to the built-in model's note with +=, so the existing note is kept.
            b.Part.ModelNote += "; шина I2C 0x57 — отвечает прошивке CoreS3 на стенде: пульс человека у прибора, кислород ~97 %";
            return true;
        }

        /// <summary>ИК-светодиод: к встроенной модели добавляется отвод, через который стенд видит его ток.</summary>
        static bool BuildIrLed(SchemeEditor.Sim.PartBuild b)
        {
            if (!SchemeEditor.Sim.SimRegistry.CreateBuiltIn("d-led-ir", b)) return false;
            // The tap attaches to the part's Main element, or else its first element, or else null
            // when the built-in model added no elements.
            SchemeEditor.Sim.SimElement led = b.Part.Main ?? (b.Part.Elements.Count > 0 ? b.Part.Elements[0] : null);
            IrLedTap t = b.Add(new IrLedTap { Led = led });
            t.Helper = true;                                                  // зритель свойств показывает железо, а не помощника
            return true;
        }

        /// <summary>Фототранзистор: к встроенной модели добавляется отражение от глаза (EyeReflection).</summary>
        static bool BuildPhoto(SchemeEditor.Sim.PartBuild b)
        {
            if (!SchemeEditor.Sim.SimRegistry.CreateBuiltIn("t-photo", b)) return false;
            SchemeEditor.Sim.PhotoTransistor pt = null;                      // элемент цепи встроенной модели
            // Takes the first PhotoTransistor among the part's elements. If there is none, pt
            // stays null, and the reflection is still created on pins 1 and 2.
            foreach (SchemeEditor.Sim.SimElement e in b.Part.Elements) { pt = e as SchemeEditor.Sim.PhotoTransistor; if (pt != null) break; }
            EyeReflection er = b.Add(new EyeReflection(b.Pin("1"), b.Pin("2")) { Photo = pt });
            er.Helper = true;
            return true;
        }

        /// <summary>Модуль ЭКГ с UART: 125 раз в секунду шлёт по проводу TXD пакеты по 11 байт, их принимает прошивка CoreS3.
        /// Пульс считается по пикам сигнала.</summary>
        static bool BuildEcg(SchemeEditor.Sim.PartBuild b)
        {
            // Unlike the other builders, this one ignores the built-in result, so the module is
            // built even when no built-in model exists.
            SchemeEditor.Sim.SimRegistry.CreateBuiltIn("mod-m5-ecg", b);
            int v5 = b.Pin("5V"), gnd = b.Pin("GND");
            // A private 3.3 V node, fed from 5 V by a regulator with 0.3 V dropout, powers the TXD
            // driver, so the line's high level collapses when the 5 V supply sags.
            int v33 = b.NewNode("3v3");
            SchemeEditor.Sim.LinearRegulator lr = b.Add(new SchemeEditor.Sim.LinearRegulator(v5, v33, gnd) { Vset = 3.3, Dropout = 0.3, Iq = 0.0001 });
            lr.Helper = true;
            if (b.Connected("TXD"))                                            // провода нет — линию не ведём
            {
                SchemeEditor.Sim.DrivenOutput txd = b.Add(new SchemeEditor.Sim.DrivenOutput(b.Pin("TXD"), v33, gnd));
                // The line idles high through 100 ohms, which is the idle level of a UART line.
                txd.TwoState = true; txd.Mode = 2; txd.Rout = 100; txd.Helper = true;
            }
            EcgUartSampler s = b.Add(new EcgUartSampler());
            s.V5 = v5; s.Gnd = gnd; s.Txd = b.Pin("TXD");
            // LeadsWired needs both electrodes. With either one missing, the sampler sees 0 V and
            // does not use the human's ECG.
            s.Ra = b.Pin("RA"); s.La = b.Pin("LA"); s.LeadsWired = b.Connected("RA") && b.Connected("LA");
            s.Helper = true;
            // Plain assignment here replaces any note the built-in model set.
            b.Part.ModelNote = "модуль без внутренней схемы: ток 20 мА; электроды LA − RA → пакеты UART 125 раз в секунду по проводу TXD (их слышит эмулятор CoreS3)";
            return true;
        }

        /// <summary>Нагрудный пульсометр (Bluetooth): выводов нет, выключатель на стенде — надет или снят.</summary>
        static bool BuildStrap(SchemeEditor.Sim.PartBuild b)
        {
            // No pins are read. The strap is only an element plus a bench switch labelled with the
            // designator.
            StrapMarker s = b.Add(new StrapMarker());
            b.Switch(s, b.Des + " на груди");
            // The pulse comes from the bench panel, which shows its control for models with a heart.
            b.Model.HasEcg = true;
            b.Part.Kind = "нагрудный пульсометр (Bluetooth)";
            b.Part.ModelNote = "выводов нет; прошивка CoreS3 на стенде находит его по Bluetooth, пульс — из панели стенда";
            return true;
        }

        static bool BuildCoreS3(SchemeEditor.Sim.PartBuild b)
        {
            // Pick returns null when no firmware can be chosen, and the board is then not built.
            // The Items lambda lists candidates in FirmwareFolder only when it is called.
            string fw = SchemeEditor.Sim.Emu.EmuFirmware.Pick(b, new SchemeEditor.Sim.Emu.EmuFirmware.Request
            {
                Folder = FirmwareFolder,
                Items = () => SchemeEditor.Sim.Emu.EmuFirmware.FolderItems(FirmwareFolder, new[] { ".ino", ".dll" }, new[] { ".dll" }),
                Kinds = "папку скетча, .ino или .dll",
                TryExts = new[] { ".dll", ".ino" },
                Suffix = " — CoreS3 без прошивки",
            });
            if (fw == null) return false;
            // The native library is checked only for source firmware. A path ending in .dll, in
            // any case, passes without it. For example, "my.dll" builds, while "Oneirograph3.ino"
            // without the library adds a note and returns false.
            if (!File.Exists(Path.Combine(FirmwareBuilder.NativeDir, "out", "CoreS3EmuRuntime.lib")) &&
                !fw.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            { b.Model.Notes.Add(b.Des + ": нет нативной части эмулятора (Plugins\\CoreS3Emu\\native\\out) — CoreS3 без прошивки."); return false; }
            // The same rail node powers every McuPin and is stored as the board's Rail, so all
            // pins drive from one supply.
            int pwr = SchemeEditor.Sim.SimRegistry.M5CoreS3Power(b);
            int gnd = b.Pin("GND");
            EmulatedCoreS3 m = b.Add(new EmulatedCoreS3(b.Des, fw, SchemeEditor.Sim.Emu.EmuFirmware.DataDir(b, "CoreS3Emu")));
            m.Gnd = gnd; m.Bat = b.Pin("BAT"); m.Usb = b.Pin("USB"); m.Rail = pwr;
            m.SchemePath = SchemeEditor.Sim.Emu.EmuFirmware.SchemePath(b);
            m.Helper = true;
            // The board's person takes the awake pulse from the bench panel (HumanModel.Update).
            b.Model.HasEcg = true;
            if (b.Symbol != null)
                foreach (SymbolPin sp in b.Symbol.Pins)
                {
                    // Only pin numbers of the form G plus digits become MCU pins. "G7" gives g =
                    // 7, and "G07" also gives 7 with the title "G7". "GND" and "G" are skipped,
                    // and a null number is treated as empty.
                    Match gm = Regex.Match(sp.Number ?? "", @"^G(\d+)$");
                    if (!gm.Success) continue;
                    int g = int.Parse(gm.Groups[1].Value);
                    int node = b.Pin(sp.Number);
                    McuPin p = b.Add(new McuPin(g, "G" + g.ToString(), node, pwr, gnd));
                    p.Helper = true;
                    // The title is the net name at the pin's node rather than the pin number.
                    p.Title = SchemeEditor.Sim.Emu.EmuFirmware.NetTitle(b, node);                  // имя цепи на схеме
                    m.PinList.Add(p);
                }
            // TrimEnd removes trailing slashes so that a sketch folder path ending in a separator
            // shows its folder name instead of an empty file name.
            string box = "эмулятор: прошивка «" + Path.GetFileName(fw.TrimEnd('\\', '/')) + "» идёт в ногу со стендом, выводы — в режимах прошивки; ток 150 мА; окно — экран, порт USB, выводы";
            SchemeEditor.Sim.SimRegistry.Box(b, "M5Stack CoreS3 с прошивкой", box);
            return true;
        }
    }
}
