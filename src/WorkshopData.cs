namespace AssWin;

using System.Collections.Generic;
using System.Windows;

/// <summary>Dane zestawienia warstw: lista warstw, punkty ostrzeżeń i wskaźniki ryzyka.</summary>
internal sealed class WorkshopData
{
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public List<WorkshopLayer> Layers = new();
    public List<Point> Hot = new();
    public double Total;
    public double RiskCur, RiskSug;   // ryzyko obecne i sugerowane
}

internal sealed class WorkshopLayer
{
    public int R, G, B, Thin;
    public double Area, Ml, Over, Ratio;
}
