/*
 * Holds one named colour as hex text and offers a brush that previews it, raising change
 * notifications so bound views refresh; setting Hex also signals Swatch because the brush is
 * computed from the hex text. If the text does not parse, the swatch is transparent.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;

namespace AssWin
{
    // color table row with swatch preview
    internal class ColorRow : INotifyPropertyChanged
    {
        private string _name = "", _hex = "#000000";
        public string Name { get => _name; set { _name = value; N(nameof(Name)); } }
        public string Hex
        {
            get => _hex;
            set { _hex = value; N(nameof(Hex)); N(nameof(Swatch)); }
        }
        public Brush Swatch
        {
            get
            {
                return TryHex(_hex, out int r, out int g, out int b)
                    ? new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b)) : Brushes.Transparent;
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        private void N(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

        public static bool TryHex(string? t, out int r, out int g, out int b)
        {
            r = g = b = 0;
            t = (t ?? "").Trim().TrimStart('#');
            // Only exactly six hex digits are accepted once spaces and any leading '#' are
            // removed; "#FF8000" gives r=255, g=128, b=0, while "#F80" fails and leaves all three
            // at zero.
            if (t.Length != 6 || !int.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)) return false;
            r = (v >> 16) & 0xFF; g = (v >> 8) & 0xFF; b = v & 0xFF;
            return true;
        }
    }
}
