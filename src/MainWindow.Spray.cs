/*
 * Calibrates a personal spray profile from a photo of a sprayed result. The photo is resampled to
 * the native working size, turned into grey values and handed to the native calibration, which
 * fills three numbers. Those numbers are written as JSON under the user's application data folder,
 * where LoadSprayProfile reads them back, and they are added to the gun list and the combo box as
 * the entry tagged "mine". StopCutSim halts the cut simulation timer and resets its overlay and
 * toggle button.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace AssWin;

public partial class MainWindow
{
    /// <summary>
    /// Built on every access from the roaming application data folder, so it needs no
    /// initialisation order.
    /// </summary>
    static string ProfilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AirbrushStencilStudio", "spray_profile.json");

    /// <summary>
    /// Any failure gives null: no file, unreadable or unparsable JSON, or an array that does not
    /// hold exactly three numbers; callers can treat null as "no profile".
    /// </summary>
    double[] LoadSprayProfile()
    {
        try
        {
            if (!File.Exists(ProfilePath)) return null;
            var p = JsonSerializer.Deserialize<double[]>(File.ReadAllText(ProfilePath));
            return p != null && p.Length == 3 ? p : null;
        }
        catch { return null; }
    }

    // Das eigene Profil kommt in die Liste der Profile (gekennzeichnet); ein älteres wird ersetzt.
    void AddMineGun(double[] p)
    {
        // Removing by Id first means a new calibration replaces the earlier entry. The stored
        // fourth value is the flow slider's value at the time the entry is added.
        _guns.RemoveAll(x => x.Id == "mine");
        _guns.Add(("mine", "Mein Profil", new[] { p[0], p[1], p[2], SprayFlowSlider.Value }));

        // ToList takes the matches out of the live collection first, because removing from Items
        // while enumerating it would throw.
        foreach (var item in SprayGunBox.Items.OfType<ComboBoxItem>()
                     .Where(i => (i.Tag as string) == "mine").ToList())
            SprayGunBox.Items.Remove(item);
        SprayGunBox.Items.Add(new ComboBoxItem { Tag = "mine", Content = Loc.T("Mein Profil (Foto-kalibriert)") });
    }

    async void SprayCalib_Click(object sender, RoutedEventArgs e)
    {
        if (!_hasResult) return;
        InitSpray();

        // Foto des gesprühten Ergebnisses, auf die Arbeitsgröße skaliert und in Graustufen umgerechnet.
        var dlg = new OpenFileDialog {
            Title = Loc.T("Foto deines gesprühten Ergebnisses (nur das Motiv, frontal, gleichmäßig beleuchtet)"),
            Filter = "Bilder (PNG, JPG, BMP, TIF)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|Alle Dateien|*.*",
        };
        if (dlg.ShowDialog(this) != true) return;

        // The work size sets the grid that the photo is stretched to; a nonzero return code aborts
        // without a message.
        if (Ass.ass_work_size(_h, out int w, out int h) != 0) return;
        float[] luma;
        try
        {
            // The photo is turned upright by its EXIF orientation first, as an imported image is.
            string upright = ConvertToPng(dlg.FileName);
            var src = new BitmapImage();
            src.BeginInit();
            // OnLoad reads the whole file during EndInit, which is what lets the temporary PNG be
            // deleted on the next lines.
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.UriSource = new Uri(upright);
            src.EndInit();
            File.Delete(upright);
            src.Freeze();
            CalibPhoto.Source = src;

            var dv = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(dv, BitmapScalingMode.HighQuality);
            using (var dc = dv.RenderOpen())
                dc.DrawImage(src, new Rect(0, 0, w, h));
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            var px = new byte[w * h * 4];
            rtb.CopyPixels(px, w * 4, 0);
            luma = new float[w * h];
            // Pbgra32 stores blue, green, red, alpha, so offset 2 is red; with the
            // 0.299/0.587/0.114 weights, white (255,255,255) gives 255.
            for (int i = 0; i < luma.Length; i++)
                luma[i] = 0.299f * px[i * 4 + 2] + 0.587f * px[i * 4 + 1] + 0.114f * px[i * 4];
        }
        catch
        {
            // Every exception from conversion, loading or resampling ends here with the same note.
            CalibNote.Text = Loc.T("Foto konnte nicht gelesen werden oder es sind keine Ebenen vorhanden.");
            return;
        }

        ApplySettings();
        ApplySpraySettings();
        // The handle is copied into a local so the background task uses the handle that was
        // current when calibration started.
        long h0 = _h;
        CalibBtn.IsEnabled = false;
        CalibNote.Text = Loc.T("Kalibriere …");
        var outv = new double[3];
        // The native call runs on the thread pool so the window stays responsive; the button is
        // disabled meanwhile so a second run cannot start.
        int rc = await Task.Run(() => Ass.ass_calibrate_spray(h0, luma, luma.Length, outv));
        CalibBtn.IsEnabled = true;
        if (rc != 0) { CalibNote.Text = Ass.LastError(); return; }

        // A profile that cannot be written still applies now, and the note tells why it was not saved.
        string saved = Loc.T("Profil gespeichert: ");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath));
            // The three numbers are stored as a JSON array, the form LoadSprayProfile accepts.
            File.WriteAllText(ProfilePath, JsonSerializer.Serialize(outv));
        }
        catch (Exception ex) { saved = ex.Message + " "; }

        AddMineGun(outv);
        // First cannot miss here because AddMineGun has just added the tagged item.
        SprayGunBox.SelectedItem = SprayGunBox.Items.OfType<ComboBoxItem>()
            .First(i => (i.Tag as string) == "mine");
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        CalibNote.Text = saved
            + $"{Loc.T("Weichheit")} {outv[0].ToString("0.0", culture)} · {Loc.T("Körnung")} {outv[1].ToString("0.00", culture)} · {Loc.T("Spritzer")} {outv[2].ToString("0.00", culture)}. "
            + Loc.T("Richtwert aus einem Foto.");
        // Recomputes the spray result with the new profile selected.
        SprayRun_Click(sender, e); // Neu rechnen
    }

    void StopCutSim()
    {
        _cutTimer.Stop();
        CutOv.Active = false;
        CutOv.InvalidateVisual();
        if (CutSimBtn != null)
        {
            CutSimBtn.IsChecked = false;
            CutSimBtn.Content = Loc.T("▶ Schnittsimulation");
        }
    }
}
