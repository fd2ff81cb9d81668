/*
 * Turns Arduino board symbols on the schematic into emulated boards whenever the part has a
 * firmware or emulator field, and writes firmware into a physical board through a dialog. Register
 * must run first: it creates the firmware folder and sends each board symbol id to Build. Build
 * resolves the firmware file, models the board's supply through Power, then adds one emulated pin
 * for every symbol pin the native board table knows. ArduinoFirmware lists, prepares and copies
 * firmware files for both the emulator and the dialog. ArduinoFlashDialog turns the chosen file
 * into a flasher plan and runs it on the selected port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SchemeEditor.Sim;
using SchemeEditor.Sim.Emu;
using SchemeEditor.Svg;
using Emu = SchemeEditor.Sim.Emu;

namespace SchemeEditor.ArduinoEmu
{
    /// <summary>
    /// Эмуляция плат Arduino на стенде редактора схем: плата со схемы с заданной прошивкой
    /// исполняется эмулятором, её питание и выводы подключаются к схеме.
    /// </summary>
    public sealed class ArduinoEmuPlugin : IBenchPlugin
    {
        public string Name { get { return "Эмулятор Arduino"; } }

        /// <summary>Условные обозначения плат на схеме: символ, плата и линия питания.</summary>
        private struct BoardSym
        {
            public string Id;
            public int Board;
            /// <summary>Линия питания: "5V" или "VCC" (Pro Mini).</summary>
            public string Rail;
            /// <summary>Плата на 3.3 В (Pro Mini 3.3v).</summary>
            public bool LowVolt;
        }
        /// <summary>
        /// One entry per board symbol. Board is the index passed to ArduinoNative. Rail picks the
        /// branch Power takes. LowVolt is set only on the 3.3 V Pro Mini and stays false on the
        /// others.
        /// </summary>
        private static readonly BoardSym[] Boards = new[] {
            new BoardSym { Id = "mod-arduino-uno", Board = ArduinoNative.Uno, Rail = "5V" },
            new BoardSym { Id = "mod-arduino-nano", Board = ArduinoNative.Nano, Rail = "5V" },
            new BoardSym { Id = "mod-arduino-promini", Board = ArduinoNative.ProMini5V, Rail = "VCC" },
            new BoardSym { Id = "mod-arduino-promini-3v3", Board = ArduinoNative.ProMini3V3, Rail = "VCC", LowVolt = true },
            new BoardSym { Id = "mod-arduino-mega", Board = ArduinoNative.Mega, Rail = "5V" },
            new BoardSym { Id = "mod-arduino-leonardo", Board = ArduinoNative.Leonardo, Rail = "5V" },
            new BoardSym { Id = "mod-arduino-micro", Board = ArduinoNative.Micro, Rail = "5V" },
        };

        /// <summary>
        /// Prepares the firmware folder with its readme text and registers the parts before
        /// installing the per-symbol build overrides.
        /// </summary>
        public void Register()
        {
            EmuFirmware.EnsureFolder(ArduinoFirmware.FirmwareFolder,
                "Прошивки для эмулятора Arduino на стенде редактора схем.\r\n\r\n" +
                "Кладите сюда готовый образ (.hex из Arduino IDE «Экспорт скомпилированного бинарного файла», .elf)\r\n" +
                "или папку скетча Arduino — она соберётся arduino-cli под плату со схемы.\r\n" +
                "Плату ведёт эмулятор, если у детали задано поле «Прошивка» или поле «Эмулятор»;\r\n" +
                "с пустой «Прошивкой» берётся самая свежая прошивка отсюда. В окне платы прошивку выбирают из списка.\r\n");
            ArduinoParts.Register();
            foreach (BoardSym b in Boards)
            {
                // The local copy gives each delegate its own struct entry, so every symbol id
                // builds with its own board index and rail.
                BoardSym sym = b;
                // The registry gets Build's result for this symbol: true when an emulated board
                // was added, false when the board is not emulated.
                SimRegistry.Override(sym.Id, delegate(PartBuild p) { return Build(p, sym); });
            }
        }

        private static bool Build(PartBuild b, BoardSym sym)
        {
            // Both fields are trimmed, and the emulator field is lowercased, so " No " counts the
            // same as "no".
            string fw = b.Field("Прошивка").Trim();
            string emu = b.Field("Эмулятор").Trim().ToLowerInvariant();
            // Emulation is skipped only when the firmware field is empty and the emulator field is
            // empty, "нет" or "no". For example, an empty firmware field with emulator "да" goes
            // on, and the file then comes from the firmware folder.
            if (fw.Length == 0 && (emu.Length == 0 || emu == "нет" || emu == "no")) return false;
            string fwPath = FirmwarePath(b, fw);
            if (fwPath == null) return false;
            // The native library is checked before any element is added, so a missing library
            // leaves the model with only the note.
            if (!File.Exists(ArduinoNative.DllPath))
            {
                b.Model.Notes.Add(b.Des + ": нет библиотеки эмулятора " + ArduinoNative.DllPath + ".");
                return false;
            }

            // GND is resolved first because Power needs it for every source, load and regulator it
            // adds.
            int gnd = b.Pin("GND");
            int rail = Power(b, sym, gnd);

            string header = ArduinoNative.BoardName(sym.Board);
            EmulatedArduino ard = b.Add(new EmulatedArduino(b.Des, fwPath,
                Emu.EmuFirmware.DataDir(b, "ArduinoEmu"), sym.Board, header));
            ard.Gnd = gnd;
            ard.Rail = rail;
            // The lowest working voltage, 1.8 V for the 3.3 V board and 2.7 V for the others,
            // matches the Vmin that Power gives the board's load.
            ard.MinVcc = sym.LowVolt ? 1.8 : 2.7;
            ard.Helper = true;
            // RESET and AREF nodes are assigned only when those pins are wired, so unwired ones
            // keep the emulator's defaults.
            if (b.Connected("RESET")) ard.ResetNode = b.Pin("RESET");
            if (b.Connected("AREF")) ard.ArefNode = b.Pin("AREF");

            // Выводы платы по выводам её условного обозначения
            using (ArduinoNative probe = new ArduinoNative(sym.Board))
            {
                if (b.Symbol != null) foreach (SymbolPin sp in b.Symbol.Pins)
                {
                    // A null pin number is looked up as an empty string. A negative result means
                    // the board's table has no such pin, and that symbol pin is skipped.
                    int pin = probe.PinFind(sp.Number ?? "");
                    if (pin < 0) continue;
                    int level, pull, func;
                    probe.GetPin(pin, out level, out pull, out func);
                    // Of the three values GetPin returns, only func is used: a value of 7 marks the
                    // pin as analog for ArduinoPin.
                    bool analog = func == ArduinoNative.FuncAnalog;
                    int node = b.Pin(sp.Number);
                    // Every pin shares the board's rail and GND nodes and is also kept in the
                    // board's PinList.
                    ArduinoPin ap = b.Add(new ArduinoPin(pin, sp.Number, node, rail, gnd, analog));
                    ap.Helper = true;
                    ap.Title = Emu.EmuFirmware.NetTitle(b, node);
                    // Connected records whether the schematic wires this pin, separately from its
                    // node.
                    ap.Connected = b.Connected(sp.Number);
                    ard.PinList.Add(ap);
                }
            }
            // Trimming trailing slashes lets a sketch folder show its own name. For example,
            // "C:\fw\blink\" is shown as "blink".
            SimRegistry.Box(b, header + " (эмулятор)",
                "эмулятор: прошивка «" + Path.GetFileName(fwPath.TrimEnd('\\', '/')) +
                "» исполняется процессором AVR в ногу со стендом; выводы — в режимах прошивки; окно — консоль портов, выводы");
            return true;
        }

        /// <summary>
        /// Питание платы: нагрузка на линии питания, стабилизаторы и источник по умолчанию,
        /// если питание на схеме не подключено. Возвращает узел линии питания.
        /// </summary>
        private static int Power(PartBuild b, BoardSym sym, int gnd)
        {
            // Boards whose rail is VCC are fed on that pin directly. Every other board is fed on
            // 5V, with VIN, USB and 3V3 modelled around it.
            if (sym.Rail == "VCC")
            {
                // Pro Mini: питание подаётся на контакт VCC.
                int vcc = b.Pin("VCC");
                // The nominal voltage is 3.3 V for the low-voltage board and 5 V otherwise. It is
                // used both for the default source and for the RAW regulator setpoint.
                double nominal = sym.LowVolt ? 3.3 : 5.0;
                // A default source is added only when neither RAW nor VCC is wired, so any
                // external supply replaces it.
                if (!b.Connected("RAW") && !b.Connected("VCC"))
                {
                    b.Add(new VoltageSourceElement(vcc, gnd, new DcWave(nominal), 0.1)).Helper = true;
                    b.Model.Notes.Add(b.Des + ": питание не подключено — плата считается подключённой к переходнику USB-UART (" + SimValue.Volts(nominal) + " на VCC).");
                }
                // This load is the board's supply draw: 8 mA at 3.3 V, 16 mA at 5 V. Vmin repeats
                // the MinVcc set in Build.
                PowerLoad pl = b.Add(new PowerLoad(vcc, gnd));
                pl.Current = sym.LowVolt ? 0.008 : 0.016;
                pl.Vmin = sym.LowVolt ? 1.8 : 2.7;
                // The allowed supply range is 2.7–3.6 V for the 3.3 V board and 4.5–5.5 V for the
                // 5 V one.
                b.Part.Limits.MinSupply = sym.LowVolt ? 2.7 : 4.5;
                b.Part.Limits.MaxSupply = sym.LowVolt ? 3.6 : 5.5;
                b.Part.SupplyPins.Add(vcc);
                b.Part.SupplyPins.Add(gnd);
                b.Part.Main = pl;
                // The RAW regulator holds VCC at the nominal value as long as RAW stays at least
                // 0.3 V above it, for example 5.3 V for a 5 V board.
                if (b.Connected("RAW"))
                {
                    // Стабилизатор платы с контакта RAW на VCC
                    LinearRegulator reg = b.Add(new LinearRegulator(b.Pin("RAW"), vcc, gnd));
                    reg.Vset = nominal;
                    reg.Dropout = 0.3;
                    reg.Iq = 0.0001;
                    reg.MaxCurrent = 0.15;
                    reg.Helper = true;
                }
                return vcc;
            }

            int rail = b.Pin("5V");
            // With neither VIN nor USB wired, an unwired 5V pin gets an ideal 5 V source. A wired
            // 5V pin is instead fed 5.1 V through a Schottky diode from a separate node, so the
            // circuit on 5V cannot drive current back into that source.
            if (!b.Connected("VIN") && !b.Connected("USB"))
            {
                if (!b.Connected("5V"))
                {
                    b.Add(new VoltageSourceElement(rail, gnd, new DcWave(5.0), 0.1)).Helper = true;
                }
                else
                {
                    int busSide = b.NewNode("usb");
                    b.Add(new VoltageSourceElement(busSide, gnd, new DcWave(5.1), 0.1)).Helper = true;
                    b.Add(new Diode(busSide, rail, SimParts.Diode("SS34", "schottky"))).Helper = true;
                }
                b.Model.Notes.Add(b.Des + ": VIN и USB не подключены — плата считается подключённой к USB компьютера.");
            }
            PowerLoad load = b.Add(new PowerLoad(rail, gnd));
            // Board index 4 draws 80 mA; the rest draw 50 mA.
            load.Current = (sym.Board == ArduinoNative.Mega ? 0.080 : 0.050);
            load.Vmin = 2.7;
            b.Part.Limits.MinSupply = 4.5;
            b.Part.Limits.MaxSupply = 5.5;
            b.Part.SupplyPins.Add(rail);
            b.Part.SupplyPins.Add(gnd);
            b.Part.Main = load;
            if (b.Connected("VIN"))
            {
                // The VIN regulator holds 5 V only while VIN is 1.2 V above it, so 6.2 V or more.
                // Below that, the rail follows VIN minus the dropout.
                LinearRegulator reg = b.Add(new LinearRegulator(b.Pin("VIN"), rail, gnd));
                reg.Vset = 5.0;
                reg.Dropout = 1.2;
                reg.Iq = 0.0001;
                reg.MaxCurrent = 1.0;
                reg.Helper = true;
            }
            if (b.Connected("USB"))
            {
                // USB feeds the rail through its own Schottky diode, so an external 5V above USB
                // does not flow back into the USB pin.
                b.Add(new Diode(b.Pin("USB"), rail, SimParts.Diode("SS34", "schottky"))).Helper = true;
            }
            // Линия 3V3 от линии 5V, если она подключена на схеме
            if (b.Connected("3V3"))
            {
                LinearRegulator reg = b.Add(new LinearRegulator(rail, b.Pin("3V3"), gnd));
                reg.Vset = 3.3;
                reg.Dropout = 0.3;
                reg.Iq = 0.0001;
                reg.MaxCurrent = sym.Board == ArduinoNative.Nano ? 0.050 : 0.150;
                reg.Helper = true;
            }
            return rail;
        }

        /// <summary>Путь прошивки платы: по полю детали или из папки прошивок.</summary>
        private static string FirmwarePath(PartBuild b, string fw)
        {
            // Pick gets the firmware folder, the extensions to try in order and FolderItems as the
            // source of the selectable list.
            return EmuFirmware.Pick(b, new EmuFirmware.Request
            {
                Folder = ArduinoFirmware.FirmwareFolder,
                TryExts = new[] { ".hex", ".ino.hex", ".elf", ".ino" },
                Items = ArduinoFirmware.FolderItems,
                Kinds = ".hex, .elf или папку скетча",
            });
        }
    }

    /// <summary>
    /// Прошивки эмулятора Arduino.
    ///
    /// Уже собранный файл (.hex, .elf, .bin) берётся как есть; скетч перед эмуляцией
    /// собирается arduino-cli под плату со схемы, сборка кэшируется.
    /// </summary>
    public static class ArduinoFirmware
    {
        /// <summary>
        /// Everything lives in an ArduinoEmu folder beside the plugin assembly. If the assembly
        /// path has no directory, the current directory "." is used.
        /// </summary>
        private static string Root
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(ArduinoFirmware).Assembly.Location) ?? ".", "ArduinoEmu"); }
        }
        public static string CacheDir { get { return Path.Combine(Root, "cache"); } }
        public static string FirmwareFolder { get { return Path.Combine(Root, "firmware"); } }

        /// <summary>Готовый образ прошивки (.hex, .elf, .bin), который берётся как есть.</summary>
        public static bool IsImage(string path)
        {
            // A null path becomes an empty string, and the extension is compared in lowercase. A
            // matching extension still needs an existing file, so a missing .hex is not treated as
            // an image.
            string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            return (ext == ".hex" || ext == ".elf" || ext == ".bin") && File.Exists(path);
        }

        /// <summary>Образ прошивки: готовый файл как есть, скетч собирается arduino-cli под плату со схемы; путь образа или null с сообщением в error.</summary>
        public static string Prepare(string path, string fqbn, Action<string> progress, out string error)
        {
            error = null;
            // An existing image is returned untouched with error left null.
            if (IsImage(path)) return path;
            // A directory is taken as the sketch folder, and an existing .ino file stands for its
            // own folder. Anything else, such as a .txt file, ends with the "not found" error.
            string folder = Directory.Exists(path) ? path
                : File.Exists(path) && path.EndsWith(".ino", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(path) : null;
            if (folder == null) { error = "прошивка не найдена: " + path; return null; }
            // The folder is built for the given board identifier into CacheDir, looking for a
            // .ino.hex output. Any build failure comes back as null with its message in error.
            return Emu.EmuFirmware.BuildCached(folder, fqbn, CacheDir,
                ".ino.hex", "*.hex", typeof(ArduinoFirmware).Assembly.GetName().Name + ".Build", 600000, progress, out error);
        }

        /// <summary>Прошивки из папки прошивок: файлы .hex, .bin, .elf и папки скетчей.</summary>
        public static List<string> FolderItems()
        {
            // A missing firmware folder gives an empty list rather than an error.
            List<string> items = new List<string>();
            string folder = FirmwareFolder;
            if (!Directory.Exists(folder)) return items;
            // .with_bootloader.hex и .elf берутся, только если рядом нет такого же .hex
            foreach (string f in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
                if (f.IndexOf(Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Suffixes are matched in lowercase, and the bootloader suffix is tested
                    // before plain .hex. For example, with blink.hex and blink.with_bootloader.hex
                    // side by side, only blink.hex is listed.
                    string l = f.ToLowerInvariant();
                    if (l.EndsWith(".with_bootloader.hex"))
                    {
                        if (!File.Exists(f.Substring(0, f.Length - ".with_bootloader.hex".Length) + ".hex"))
                            items.Add(f);
                    }
                    else if (l.EndsWith(".hex") || l.EndsWith(".bin")) items.Add(f);
                    else if (l.EndsWith(".elf") && !File.Exists(f.Substring(0, f.Length - 4) + ".hex")) items.Add(f);
                }
            // папки скетчей
            foreach (string d in Directory.GetDirectories(folder))
                if (Directory.GetFiles(d, "*.ino").Length > 0) items.Add(d);
            return items;
        }
        /// <summary>Копирует файл прошивки вместе с его вариантами (.hex, .with_bootloader.hex, .elf, .eep) в папку прошивок и возвращает его путь там. Файл уже в папке — даётся как есть.</summary>
        public static string CopyToEditor(string file)
        {
            // The firmware folder is created if absent, so copying works on first use.
            string dir = FirmwareFolder;
            Directory.CreateDirectory(dir);
            string from = Path.GetDirectoryName(Path.GetFullPath(file)) ?? ".";
            // Only a file directly in the firmware folder counts as already there. The comparison
            // ignores case and a trailing separator, and a file in a subfolder is still copied.
            if (string.Equals(from.TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase)) return file;
            string own = Path.GetFileName(file), stem = own;
            // The bootloader suffix is stripped before .hex, so "blink.with_bootloader.hex" gives
            // the stem "blink" and its siblings are found.
            foreach (string ext in new[] { ".with_bootloader.hex", ".hex", ".elf", ".bin" })
                if (stem.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                {
                    stem = stem.Substring(0, stem.Length - ext.Length);
                    break;
                }
            // Every variant that exists next to the source is copied, overwriting older copies in
            // the firmware folder.
            foreach (string ext in new[] { ".hex", ".with_bootloader.hex", ".elf", ".eep" })
            {
                string src = Path.Combine(from, stem + ext);
                if (File.Exists(src)) File.Copy(src, Path.Combine(dir, stem + ext), true);
            }
            // The chosen file itself is always copied over an older copy, also when it is not one of
            // the variants, for example a .bin.
            File.Copy(file, Path.Combine(dir, own), true);
            return Path.Combine(dir, own);
        }
    }

    /// <summary>
    /// Окно прошивки настоящей платы: выбор файла прошивки и порта, запись и журнал.
    /// </summary>
    public sealed class ArduinoFlashDialog : Window
    {
        /// <summary>
        /// The path box is read-only, and SetImage is the only place that sets its text.
        /// </summary>
        private readonly TextBox _file = new TextBox { Width = 460, IsReadOnly = true, Margin = new Thickness(0, 4, 8, 0) };
        private readonly ComboBox _port = new ComboBox { Width = 460, Margin = new Thickness(0, 4, 8, 0) };
        private readonly TextBlock _what = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _state = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        private readonly TextBox _log = new TextBox
        {
            IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 12, Height = 220,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.NoWrap,
            Margin = new Thickness(0, 10, 0, 0),
        };
        private readonly Button _pick, _flash, _refresh, _close;
        /// <summary>
        /// Old-bootloader option. It appears on the form only for board index 1 and is passed to
        /// MakePlan.
        /// </summary>
        private readonly CheckBox _old = new CheckBox
        {
            Content = "Старый загрузчик (Nano на 57600 бод)", Margin = new Thickness(0, 8, 0, 0),
        };

        private readonly int _board;
        /// <summary>
        /// Null when there is nothing to flash. Start and the flash button both require it.
        /// </summary>
        private ArduinoFlasher.Plan _plan;
        /// <summary>
        /// Set while flashing. It blocks a second start and blocks closing the window.
        /// </summary>
        private bool _busy;

        public ArduinoFlashDialog(Window owner, int board, string image)
        {
            _board = board;
            Owner = owner;
            Title = "Прошить устройство";
            Width = 640;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Emu.EmuWindow.Bg;
            Foreground = Emu.EmuWindow.Ink;
            FontFamily = new FontFamily("Segoe UI");
            _log.Background = Emu.EmuWindow.Card;
            _log.Foreground = Emu.EmuWindow.Ink;
            _log.BorderBrush = Emu.EmuWindow.Card;
            _file.Background = _file.BorderBrush = Emu.EmuWindow.Card;
            _file.Foreground = Emu.EmuWindow.Ink;
            _old.Foreground = Emu.EmuWindow.Ink;

            StackPanel stack = new StackPanel { Margin = new Thickness(14) };
            Content = stack;
            stack.Children.Add(new TextBlock
            {
                Text = "Прошивка из эмулятора — в настоящую плату: " + ArduinoNative.BoardName(board),
                FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            });
            stack.Children.Add(new TextBlock { Text = "Файл прошивки:", Margin = new Thickness(0, 12, 0, 0) });
            WrapPanel filePanel = new WrapPanel();
            filePanel.Children.Add(_file);
            // Buttons are created before SetImage runs at the end of the constructor, because
            // SetImage sets _flash.IsEnabled.
            _pick = Emu.EmuWindow.MakeButton("Выбрать файл", delegate { PickFile(); });
            filePanel.Children.Add(_pick);
            stack.Children.Add(filePanel);
            _what.Foreground = Emu.EmuWindow.Dim;
            stack.Children.Add(_what);
            if (board == ArduinoNative.Nano)
            {
                // Toggling the option rebuilds the plan for the current file, so the description
                // and the flash button follow it.
                _old.Checked += delegate { SetImage(_file.Text); };
                _old.Unchecked += delegate { SetImage(_file.Text); };
                stack.Children.Add(_old);
            }
            stack.Children.Add(new TextBlock { Text = "Порт платы:", Margin = new Thickness(0, 12, 0, 0) });
            WrapPanel portPanel = new WrapPanel();
            portPanel.Children.Add(_port);
            _refresh = Emu.EmuWindow.MakeButton("Обновить", delegate { LoadPorts(); });
            portPanel.Children.Add(_refresh);
            stack.Children.Add(portPanel);
            WrapPanel row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            _flash = Emu.EmuWindow.MakeButton("Прошить", delegate { Start(); });
            _close = Emu.EmuWindow.MakeButton("Закрыть", delegate { if (!_busy) Close(); });
            row.Children.Add(_flash);
            row.Children.Add(_close);
            stack.Children.Add(row);
            stack.Children.Add(_state);
            stack.Children.Add(_log);

            SetImage(image);
            // If ports turn out to be missing, LoadPorts then replaces this message in the same
            // status line.
            if (!File.Exists(ArduinoFlasher.AvrdudePath))
                Say("Нет программы прошивки: " + ArduinoFlasher.AvrdudePath, Emu.EmuWindow.Bad);
            LoadPorts();
            // Closing is cancelled while flashing, including from the title bar.
            Closing += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                if (_busy) e.Cancel = true;
            };
        }

        private void SetImage(string image)
        {
            _file.Text = image ?? "";
            string error = null;
            // An empty image gives no plan and no error. Any other image goes through MakePlan,
            // whose error text is shown when the plan is null.
            _plan = string.IsNullOrEmpty(image) ? null
                : ArduinoFlasher.MakePlan(_board, image, _old.IsChecked == true, out error);
            _what.Text = _plan != null ? _plan.Describe()
                : (string.IsNullOrEmpty(image) ? "Выберите файл прошивки (.hex)." : "Прошивать нечего: " + error);
            // The flash button is enabled only when idle, with a plan and with the flashing
            // program present.
            _flash.IsEnabled = !_busy && _plan != null && File.Exists(ArduinoFlasher.AvrdudePath);
        }

        private void PickFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Файл прошивки",
                Filter = "Прошивка Arduino (*.hex;*.elf)|*.hex;*.elf|Все файлы (*.*)|*.*",
            };
            // The picker opens in the folder of the current file when that file exists.
            if (!string.IsNullOrEmpty(_file.Text) && File.Exists(_file.Text))
                dlg.InitialDirectory = Path.GetDirectoryName(_file.Text);
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // The plan is built from the copy in the firmware folder. If copying throws, the
                // previous file and plan stay as they were.
                string copy = ArduinoFirmware.CopyToEditor(dlg.FileName);
                SetImage(copy);
                Say("Скопировано в " + Path.GetDirectoryName(copy)
                    + ". В плату ничего не записано — прошивка только кнопкой «Прошить».", Emu.EmuWindow.Good);
            }
            catch (Exception ex) { Say("Не удалось скопировать: " + ex.Message, Emu.EmuWindow.Bad); }
        }

        /// <summary>Список портов; выбирается первый.</summary>
        private void LoadPorts()
        {
            // The list is rebuilt from scratch, and the first port is selected, so a refresh
            // resets the choice.
            _port.Items.Clear();
            foreach (ArduinoFlasher.Port p in ArduinoFlasher.Ports()) _port.Items.Add(p);
            if (_port.Items.Count > 0) _port.SelectedIndex = 0;
            else Say("Портов нет — подключите плату кабелем и нажмите «Обновить».", Emu.EmuWindow.Dim);
        }

        private void Say(string text, Brush color)
        {
            _state.Text = text;
            _state.Foreground = color;
        }

        private async void Start()
        {
            ArduinoFlasher.Port port = _port.SelectedItem as ArduinoFlasher.Port;
            // Nothing happens while busy, without a plan or without a selected port.
            if (_busy || _plan == null || port == null) return;
            // The confirmation defaults to No, so only an explicit Yes starts flashing.
            if (MessageBox.Show(this,
                "Записать прошивку в плату на " + port.Name + "?\n\n" + port.Title
                + "\n\nТо, что сейчас во флеш платы, будет заменено (EEPROM и загрузчик остаются).",
                "Прошить устройство", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes) return;

            _busy = true;
            // Every control is disabled for the duration of the write, which leaves Close and the
            // window's Closing guard as the only blocks on leaving.
            _pick.IsEnabled = _flash.IsEnabled = _refresh.IsEnabled = _close.IsEnabled =
                _port.IsEnabled = _old.IsEnabled = false;
            _log.Clear();
            Say("Прошивка… не отключайте плату.", ArduinoWindow.Accent);
            int code = await ArduinoFlasher.Flash(port.Name, _plan,
                delegate(string line)
                {
                    // Output lines can arrive off the UI thread, so appending to the log is
                    // marshalled through the dispatcher.
                    Dispatcher.BeginInvoke((Action)(delegate
                    {
                        _log.AppendText(line + Environment.NewLine);
                        _log.ScrollToEnd();
                    }));
                });
            // Controls are restored after the await, back on the UI thread.
            _busy = false;
            _pick.IsEnabled = _flash.IsEnabled = _refresh.IsEnabled = _close.IsEnabled =
                _port.IsEnabled = _old.IsEnabled = true;
            // Exit code 0 means success. Any other code is shown in the failure message.
            if (code == 0) Say("Готово: прошивка записана, плата перезапущена.", Emu.EmuWindow.Good);
            else Say("Не получилось (код " + code + "). Проверьте порт и плату; у Nano с китайским загрузчиком включите «Старый загрузчик».", Emu.EmuWindow.Bad);
        }
    }
}
