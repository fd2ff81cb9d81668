/*
 * A modal window for a sheet's size, built in code. A format list (A4…A1, landscape or portrait)
 * fills the width and height boxes in sheet units, where A4 landscape is the default sheet's
 * 1123 × 794; the boxes also take any other size. OK accepts only two positive numbers.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace SchemeEditor.View
{
    /// <summary>Окно «Размер листа»: формат из списка или свои ширина и высота.</summary>
    public sealed class SheetSizeDialog : Window
    {
        /// <summary>Formats in sheet units (96 per inch, as the default A4 sheet 1123 × 794).</summary>
        private static readonly string[] Names = { "A4", "A3", "A2", "A1" };
        private static readonly double[,] Sizes = { { 1123, 794 }, { 1587, 1123 }, { 2245, 1587 }, { 3179, 2245 } };

        private readonly ComboBox _format = new ComboBox();
        private readonly TextBox _width = new TextBox(), _height = new TextBox();

        public double SheetWidth { get; private set; }
        public double SheetHeight { get; private set; }

        public SheetSizeDialog(double width, double height)
        {
            Title = "Размер листа"; Width = 340; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            for (int i = 0; i < Names.Length; i++)
            {
                _format.Items.Add(Names[i] + ", альбомный");
                _format.Items.Add(Names[i] + ", книжный");
            }
            _format.SelectionChanged += (sender, args) =>
            {
                int i = _format.SelectedIndex;
                if (i < 0) return;
                bool portrait = i % 2 == 1;
                _width.Text = Sizes[i / 2, portrait ? 1 : 0].ToString(CultureInfo.CurrentCulture);
                _height.Text = Sizes[i / 2, portrait ? 0 : 1].ToString(CultureInfo.CurrentCulture);
            };
            _width.Text = width.ToString(CultureInfo.CurrentCulture);
            _height.Text = height.ToString(CultureInfo.CurrentCulture);

            StackPanel panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = "Формат" });
            panel.Children.Add(_format);
            panel.Children.Add(new TextBlock { Text = "Ширина", Margin = new Thickness(0, 8, 0, 0) });
            panel.Children.Add(_width);
            panel.Children.Add(new TextBlock { Text = "Высота", Margin = new Thickness(0, 8, 0, 0) });
            panel.Children.Add(_height);

            StackPanel row = Dialogs.OkCancelRow("ОК", Accept, new Thickness(0, 12, 0, 0));
            panel.Children.Add(row);
            Content = panel;
        }

        private void Accept()
        {
            double w, h;
            if (!DocumentDialog.TryNumber(_width.Text, out w) || !DocumentDialog.TryNumber(_height.Text, out h) || w <= 0 || h <= 0)
            {
                MessageBox.Show(this, "Ширина и высота — положительные числа.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            SheetWidth = w;
            SheetHeight = h;
            DialogResult = true;
        }
    }
}
