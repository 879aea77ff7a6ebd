/*
 * Runs the native workshop analysis and weak-spot repair on the current result handle.
 * WorkshopAccept runs ass_fix_weak off the UI thread, reports how many pixels changed, refreshes
 * the layers and then reruns the analysis. RunWorkshopAsync asks the native side for the JSON
 * size, fetches it, parses it into a WorkshopData and stores it in _ws before refreshing the
 * views. Both return at once when no result exists.
 */
using System;
using System.Text;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace AssWin;

public partial class MainWindow : Window
{
    private enum Tool { Off, Flatten, Brush, Replace, Pick, Family }

    private async void WorkshopAccept(object sender, RoutedEventArgs e)
    {
        // widen=true: strengthen bridges (Steg verbreitern),
        // widen=false: remove thin bridges (Steg entfernen).
        if (!_hasResult) return;
        // Only a Button whose Tag is exactly "widen" widens; any other sender or tag removes thin
        // bridges.
        bool widen = (sender as Button)?.Tag as string == "widen";
        ApplySettings();
        long h = _h;
        // Num's result is clamped to at least 0.2, so an entry of 0.1 becomes 0.2.
        double web = Math.Max(0.2, Num(MinWebBox, 1.2));
        SetBusy(true, "Schwachstellen werden behoben …");
        int n = await Task.Run(() => Ass.ass_fix_weak(h, widen ? 1 : 0, web));
        SetBusy(false, "");
        // A negative count means failure, so the error is shown and the result is not marked
        // dirty.
        if (n < 0) { WeakNote.Text = Ass.LastError(); return; }
        _dirty = true;
        // Keeps the current layer selected; a SelectedIndex of -1 becomes 0.
        RefreshLayers(Math.Max(0, LayerList.SelectedIndex));
        WeakNote.Text = n == 0 ? Loc.T("Keine Schwachstellen gefunden.")
                                : (widen ? Loc.T("Stege verbreitert (") : Loc.T("Dünne Stege entfernt (")) + n + Loc.T(" Bildpunkte angepasst). „Berechnen“ stellt den Ausgangszustand wieder her.");
        await RunWorkshopAsync();
    }

    private async Task<bool> RunWorkshopAsync()
    {
        // Workshop analysis in the background.
        if (!_hasResult) return false;
        ApplySettings();
        long h = _h;
        double web = Math.Max(0.2, Num(MinWebBox, 1.2));
        var (fan, nozzle) = SprayFanNozzle();
        WorkshopBtn.IsEnabled = false;
        Status.Text = "Werkstatt wird analysiert …";
        string json = await Task.Run(() =>
        {
            // Passing a null buffer of length 0 returns the JSON length; a negative value means
            // failure.
            int len = Ass.ass_workshop(h, web, fan, nozzle, null, 0);
            if (len < 0) return "";
            // The buffer has one byte beyond len, and only the first len bytes are decoded.
            var buf = new byte[len + 1];
            Ass.ass_workshop(h, web, fan, nozzle, buf, buf.Length);
            return Encoding.UTF8.GetString(buf, 0, len);
        });
        WorkshopBtn.IsEnabled = true;
        // An empty string stands for failure; _ws keeps its previous data and false is returned.
        if (json == "") { Status.Text = Ass.LastError(); return false; }
        var data = new WorkshopData();
        using (var doc = System.Text.Json.JsonDocument.Parse(json))
        {
            var root = doc.RootElement;
            foreach (var lyr in root.GetProperty("layers").EnumerateArray())
                data.Layers.Add(new WorkshopLayer
                {
                    R = lyr.GetProperty("r").GetInt32(), G = lyr.GetProperty("g").GetInt32(), B = lyr.GetProperty("b").GetInt32(),
                    Area = lyr.GetProperty("area").GetDouble(), Ml = lyr.GetProperty("ml").GetDouble(),
                    Over = lyr.GetProperty("over").GetDouble(), Ratio = lyr.GetProperty("ratio").GetDouble(),
                    Thin = lyr.GetProperty("thin").GetInt32()
                });
            data.Total = root.GetProperty("total").GetDouble();
            data.RiskCur = root.GetProperty("riskCur").GetDouble();
            data.RiskSug = root.GetProperty("riskSug").GetDouble();
            // Each hot entry is an array whose first two numbers become a point's X and Y.
            foreach (var p in root.GetProperty("hot").EnumerateArray())
                data.Hot.Add(new Point(p[0].GetDouble(), p[1].GetDouble()));
        }
        // _ws is replaced only after the whole JSON has parsed, so a parse exception leaves the
        // old data in place.
        _ws = data;
        ShowWorkshop();
        UpdateCostInfo();
        UpdateOverlay();
        Status.Text = "Werkstatt-Analyse fertig";
        return true;
    }
}
