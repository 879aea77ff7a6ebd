/*
 * Plain data holders: LayerItem pairs a layer's text fields with a display brush, and Mat holds
 * numeric settings with preset defaults.
 */
namespace AssWin;

using System.Windows.Media;

public class LayerItem
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public string Hex { get; set; } = "";
    public string Step { get; set; } = "";
    public string Title { get; set; } = "";
    public Brush Brush { get; set; } = Brushes.Gray;
}

public class Mat
{
    public string Name { get; set; } = "";
    public double Speed { get; set; } = 40;
    public double Bridge { get; set; } = 5;
    public double Frame { get; set; } = 20;
    public double Bleed { get; set; } = 1;
    public double Clean { get; set; } = 2;
    /// <summary>
    /// Shallow copy, but every field is a string or a double, so edits to the copy leave the
    /// original unchanged.
    /// </summary>
    public Mat Clone() => (Mat)MemberwiseClone();
}
