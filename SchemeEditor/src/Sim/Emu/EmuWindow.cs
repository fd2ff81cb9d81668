/*
 * Gives emulator windows a shared dark look and a few UI helpers, and supplies a firmware
 * drop-down. The EmuWindow constructor applies the static frozen brushes, and the static helpers
 * build captioned cards, captions and buttons from the same palette, so any code can style
 * controls without subclassing. OnEditorUi queues work onto the application dispatcher and runs it
 * against the main window. FirmwareChooser fills a ComboBox from a list of paths and uses SafeFull
 * from EmuWindow to match the current firmware. It raises Chosen only for user selections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
namespace SchemeEditor.Sim.Emu
{
    /// <summary>
    /// Окно эмулятора: общие кисти тёмной темы и помощники оформления.
    /// </summary>
    public class EmuWindow : Window
    {
        public EmuWindow()
        {
            // The static brushes are initialised before any instance constructor runs, so Bg and
            // Ink are already set here.
            Background = Bg;
            Foreground = Ink;
            FontFamily = new FontFamily("Segoe UI");
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // --- кисти (заморожены, чтобы их можно было брать из других потоков) ---
        public static readonly Brush Bg = Frozen(28, 30, 36);
        public static readonly Brush Card = Frozen(38, 41, 49);
        public static readonly Brush Ink = Frozen(228, 230, 235);
        public static readonly Brush Dim = Frozen(154, 160, 172);
        public static readonly Brush Good = Frozen(126, 217, 154);
        public static readonly Brush Bad = Frozen(255, 138, 128);
        public static readonly Brush Edge = Frozen(58, 62, 72);
        public static readonly Brush Blue = Frozen(143, 200, 255);

        /// <summary>
        /// Freezing makes the brush immutable, which WPF requires before a Freezable can be used
        /// from threads other than the one that created it. Every palette field above is built
        /// through here.
        /// </summary>
        public static Brush Frozen(byte r, byte g, byte b)
        {
            var br = new SolidColorBrush(Color.FromRgb(r, g, b));
            br.Freeze();
            return br;
        }

        /// <summary>Действие над главным окном из любого потока:
        /// через диспетчер приложения и только если главное окно
        /// существует и видимо.</summary>
        public static void OnEditorUi(Action<Window> act)
        {
            // Application.Current is null when no WPF application is running, and then the action
            // is dropped without running.
            var app = Application.Current;
            if (app == null) return;
            // BeginInvoke queues the callback and returns at once, so the caller never waits and
            // act always runs on the UI thread.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The check runs inside the callback because the main window can close or be
                // hidden between queuing and running. In that case act is skipped without notice.
                if (app.MainWindow == null || !app.MainWindow.IsVisible) return;
                act(app.MainWindow);
            }));
        }

        /// <summary>
        /// Wraps content in a rounded panel with the Card background and a dim caption docked on
        /// top.
        /// </summary>
        public static Border CardOf(UIElement content, string caption)
        {
            var dp = new DockPanel();
            var cap = new TextBlock
            {
                Text = caption, Foreground = Dim, FontSize = 12,
                Margin = new Thickness(0, 0, 0, 6)
            };
            DockPanel.SetDock(cap, Dock.Top);
            dp.Children.Add(cap);
            // Content is added last, so it fills the rest of the DockPanel below the caption,
            // because LastChildFill is on by default.
            dp.Children.Add(content);
            return new Border
            {
                Background = Card, CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10), Child = dp
            };
        }

        public static TextBlock Caption(string text)
        {
            return new TextBlock
            {
                Text = text, Foreground = Dim, FontSize = 12,
                Margin = new Thickness(2, 6, 0, 4)
            };
        }

        public static Button MakeButton(string text, Action click)
        {
            var b = new Button { Content = text };
            StyleButton(b);
            // The handler ignores the event arguments and calls click on every Click, so the same
            // Action runs once per press.
            b.Click += delegate { click(); };
            return b;
        }

        /// <summary>
        /// Shared by MakeButton and usable on buttons made elsewhere. The right and bottom margins
        /// space out buttons placed in a row.
        /// </summary>
        public static void StyleButton(Button b)
        {
            b.Padding = new Thickness(12, 6, 12, 6);
            b.Margin = new Thickness(0, 0, 8, 6);
            b.HorizontalContentAlignment = HorizontalAlignment.Center;
            b.Background = Card; b.Foreground = Ink; b.BorderBrush = Edge;
        }

        /// <summary>Открыть папку в проводнике; папка создаётся при
        /// надобности, ошибки игнорируются.</summary>
        public static void OpenFolder(string dir)
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists, so Explorer always
                // gets a path that is there.
                Directory.CreateDirectory(dir);
                // The path is quoted so that a folder with spaces reaches Explorer as one
                // argument.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the absolute form of p, or p unchanged when GetFullPath throws, for example on a
        /// null or malformed path. Callers can then compare the results without a try of their own.
        /// </summary>
        public static string SafeFull(string p)
        {
            try { return System.IO.Path.GetFullPath(p); }
            catch { return p; }
        }
    }

    /// <summary>Выпадающий список прошивок. Событие Chosen срабатывает
    /// только при выборе пользователем, не во время заполнения списка.</summary>
    public sealed class FirmwareChooser
    {
        public readonly ComboBox Box = new ComboBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center };
        /// <summary>
        /// True only while Load runs, so selection changes caused by clearing, filling and
        /// preselecting the list do not raise Chosen.
        /// </summary>
        private bool _loading;
        public event Action<string> Chosen;

        public FirmwareChooser()
        {
            Box.SelectionChanged += (s, e) =>
            {
                // Items.Clear and the SelectedItem assignment in Load both raise SelectionChanged,
                // and this guard swallows them.
                if (_loading) return;
                var it = Box.SelectedItem as Item;
                if (it != null && Chosen != null) Chosen(it.Path);
            };
        }

        /// <summary>
        /// Replaces the list with items titled relative to folder, then selects the entry whose
        /// path equals current once both are normalised through SafeFull.
        /// </summary>
        public void Load(IEnumerable<string> items, string folder, string current)
        {
            _loading = true;
            try
            {
                // If folder is null, StartsWith throws while OrderBy buffers the items. The catch
                // swallows it, and the list is left empty.
                Box.Items.Clear();
                // Titles drop the folder prefix: with folder C:\fw, the path C:\fw\boards\a.hex is
                // shown as boards\a.hex. Paths outside folder keep their full text, and
                // directories get a note appended. Sorting by title ignores case.
                foreach (var it in items
                    .Select(p => new Item
                    {
                        Path = p,
                        Title = (p.StartsWith(folder, StringComparison.OrdinalIgnoreCase) && (p.Length == folder.Length || p[folder.Length] == Path.DirectorySeparatorChar || folder.EndsWith(Path.DirectorySeparatorChar.ToString())) ? p.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar) : p) + (Directory.Exists(p) ? "  (скетч — соберётся)" : "")
                    })
                    .OrderBy(i => i.Title, StringComparer.OrdinalIgnoreCase))
                    Box.Items.Add(it);
                Item sel = null;
                // Every item is checked, so with duplicate matches the last one wins. A null
                // current matches nothing.
                foreach (Item it in Box.Items)
                    if (current != null && string.Equals(EmuWindow.SafeFull(it.Path),
                        EmuWindow.SafeFull(current), StringComparison.OrdinalIgnoreCase)) sel = it;
                // A current path that is not in the list is inserted as the first entry with a
                // prefix, so the existing choice stays visible.
                if (sel == null && !string.IsNullOrEmpty(current))
                {
                    // прошивка не из папки: показываем путь со схемы
                    sel = new Item { Path = current, Title = "(со схемы) " + current };
                    Box.Items.Insert(0, sel);
                }
                if (sel != null) Box.SelectedItem = sel;
            }
            catch { }
            finally { _loading = false; }
        }

        /// <summary>
        /// The ComboBox shows each entry through ToString, so Title is the visible text and Path is
        /// what Chosen reports.
        /// </summary>
        private sealed class Item
        {
            public string Path;
            public string Title;
            public override string ToString() { return Title; }
        }
    }
}
