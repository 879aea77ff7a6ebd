/*
 * Builds tileable background brushes for the substrate preview. For checks the id against a fixed
 * set, then returns a cached brush or generates one. Generate fills a square BGR pixel buffer in
 * which a per-pixel brightness factor k, computed from seeded value noise and hashes, scales a
 * base colour. Noise wraps its lattice, so opposite tile edges join seamlessly. The bitmap and
 * brush are frozen and kept in Cache; canvas entries are keyed by CanvasWeave, so changing that
 * field selects a new entry on the next call.
 */
namespace AssWin;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// Proceduralne tekstury podłoża - kafelkowany wzorzec generowany w pamięci,
/// zamrażany i buforowany według rodzaju podłoża.
/// </summary>
internal static class SubstrateTexture
{
    private const int TileSize = 512;   // rozmiar kafla w px
    /// <summary>
    /// Keyed by substrate id, with canvas keys also carrying the weave; entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, Brush> Cache = new();
    /// <summary>Płótno: 0 delikatne, 1 standardowe, 2 grube - tylko tekstura ekranu.</summary>
    public static int CanvasWeave = 1;
    /// <summary>Okres nici płótna (px) dla wybranej gęstości splotu.</summary>
    private static int CanvasThread(int weave) => weave switch { 0 => 4, 2 => 10, _ => 6 };

    /// <summary>Pędzel płytki (Id jak w SubstrateBox); nieznany Id daje płaski jasnoszary kolor.</summary>
    public static Brush For(string substrate)
    {
        // Unknown ids get a newly built flat brush on each call, which is not cached.
        if (substrate != "white" && substrate != "black" && substrate != "wood" && substrate != "walnut"
            && substrate != "metal" && substrate != "canvas") return Flat(0.9, 0.9, 0.9);
        string key = substrate == "canvas" ? "canvas" + CanvasWeave : substrate;
        if (Cache.TryGetValue(key, out var b)) return b;
        // CanvasThread is passed for every substrate, but only the canvas branch reads it.
        b = Generate(substrate, CanvasThread(CanvasWeave));
        Cache[key] = b;
        return b;
    }

    private static Brush Flat(double r, double g, double b)
    {
        // Channels in 0..1 are truncated to bytes; for example, 0.9 gives 229.
        var br = new SolidColorBrush(Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255)));
        br.Freeze(); return br;
    }

    private static double Hash(int x, int y, int seed)
    {
        unchecked
        {
            // unchecked lets the products wrap, and >>> is an unsigned shift, so high bits mix
            // downward without sign fill.
            long h = x * 374761393L + y * 668265263L + seed * 2147483647L;
            h = (h ^ (h >>> 13)) * 1274126177L;
            // Keeps the low 24 bits and divides by their maximum, giving a value in 0..1
            // inclusive.
            return ((h ^ (h >>> 16)) & 0xFFFFFF) / (double)0xFFFFFF;
        }
    }

    /// <summary>Wartość szumu 0..1 przy współrzędnych normalizowanych (u,v ∈ 0..1)
    /// i dyskretnej liczbie komórek na oś (bilinear + wygładzenie, kafelkuje idealnie).</summary>
    private static double Noise(double u, double v, int cx, int cy, int seed)
    {
        // The double modulo wraps lattice indices, negatives included. The neighbour at ix + 1 =
        // cx reads column 0, so the right edge blends into the left and the tile repeats without a
        // seam.
        double H(int o, int p) => Hash((o % cx + cx) % cx, (p % cy + cy) % cy, seed);
        double fx = u * cx, fy = v * cy;
        int ix = (int)Math.Floor(fx), iy = (int)Math.Floor(fy);
        double tx = fx - ix, ty = fy - iy;
        // Smoothstep 3t² - 2t³ flattens the blend near cell edges; t = 0.5 stays 0.5, and t = 0.25
        // gives 0.15625.
        double sx = tx * tx * (3 - 2 * tx), sy = ty * ty * (3 - 2 * ty);
        double n00 = H(ix, iy), n10 = H(ix + 1, iy), n01 = H(ix, iy + 1), n11 = H(ix + 1, iy + 1);
        double nx0 = n00 + (n10 - n00) * sx, nx1 = n01 + (n11 - n01) * sx;
        return nx0 + (nx1 - nx0) * sy;
    }

    private static Brush Generate(string s, int thread)
    {
        // 480 divides evenly by 4, 6 and 10 (120, 80 and 48 threads), so the weave ends on a whole
        // thread at the tile edge.
        int n = s == "canvas" ? 480 : TileSize;   // płótno: 480 px, wielokrotność okresów nici 4/6/10
        var px = new byte[n * n * 4];
        bool wood = s == "wood" || s == "walnut";
        var (pr, pg, pb) = s switch
        {
            "wood" => (0.80, 0.66, 0.47),
            "walnut" => (0.43, 0.30, 0.20),
            "canvas" => (0.93, 0.91, 0.86),
            "white" => (0.9294117647058824, 0.9019607843137255, 0.8470588235294118),   // beżowy
            "black" => (0.10, 0.10, 0.10),
            _ => (0.70, 0.71, 0.73),
        };
        for (int j = 0; j < n; j++)
        {
            double v = j / (double)n;
            for (int i = 0; i < n; i++)
            {
                double u = i / (double)n;
                double k = 1.0;
                if (wood)
                {
                    // Three noise octaves are summed to warp the rings, so they waver instead of
                    // running straight.
                    double g = 0.55 * Noise(u, v, 2, 3, 1) + 0.25 * Noise(u, v, 5, 8, 2) + 0.06 * Noise(u, v, 12, 40, 8);
                    double ring = Math.Sin(2 * Math.PI * (v * 26 + g * 5));
                    // Raising to 1.6 narrows the bright part of each ring.
                    double h = Math.Pow(0.5 + 0.5 * ring, 1.6);
                    // The grain noise uses TileSize (512) cells vertically, about one per pixel
                    // row, which produces fine streaks.
                    double grain = Noise(u, v, 10, TileSize, 3), fine = Noise(u, v, 18, 192, 4);
                    k = 1 + 0.20 * (h - 0.4) + 0.12 * (grain - 0.5) + 0.07 * (fine - 0.5);
                }
                else if (s == "canvas")
                {
                    // Przeplot: nici pionowe i poziome na przemian w obu kierunkach,
                    // okres nici 4/6/10 px.
                    int per = thread, tx = i / per, ty = j / per;
                    // These are cell-local centre coordinates. The sine peaks mid-thread: with per
                    // = 6, lu = 2.5 gives about 0.97, and lu = 0.5 at the edge gives about 0.26.
                    double lu = (i % per) + 0.5, lv = (j % per) + 0.5;
                    double hx = Math.Sin(Math.PI * lu / per), hy = Math.Sin(Math.PI * lv / per);   // nici pionowe w parzystych komórkach
                    // Cells alternate like a checkerboard. Even cells show the vertical thread on
                    // top (sa = hx), and odd cells show the horizontal one.
                    bool even = (tx + ty) % 2 == 0;
                    double sa = even ? hx : hy, sb = even ? hy : hx;
                    // Jitter varies per thread column in even cells and per row in odd cells, so
                    // whole threads differ in tone.
                    double jitter = even ? Hash(tx, 0, 11) : Hash(0, ty, 12);
                    double grain = Noise(u, v, 40, 40, 13);   // nierówności przędzy
                    k = 0.80 + 0.22 * sa + 0.04 * sb + 0.10 * (jitter - 0.5) + 0.07 * (grain - 0.5);
                }
                else if (s == "white")
                {
                    // Biały arkusz: włókna, masa papierowa i rzadkie drobinki.
                    double fiber = Noise(u, v, 6, 6, 21);
                    double pulpx = Noise(u, v, 64, 8, 22), pulpy = Noise(u, v, 8, 64, 23);
                    double deckle = Noise(u, v, 256, 256, 24);
                    double speck = Hash(i, j, 25);
                    k = 1 + 0.035 * (fiber - 0.5) + 0.025 * (Math.Max(pulpx, pulpy) - 0.6) + 0.03 * (deckle - 0.5);
                    // Thresholds on the per-pixel hash keep specks rare: only values above 0.9993
                    // darken a pixel, and only those below 0.0006 brighten it.
                    if (speck > 0.9993) k -= 0.22;            // bardzo ciemna drobinka (rzadki punkt)
                    else if (speck < 0.0006) k += 0.03;       // rzadki rozbłysk
                }
                else if (s == "black")
                {
                    double fiber = Noise(u, v, 5, 5, 31);      // mgiełka włókien kartonu
                    double deckle = Noise(u, v, 256, 256, 32);  // drobna faktura
                    double mote = Hash(i, j, 33);               // szum punktowy
                    k = 1 + 0.18 * (fiber - 0.5) + 0.22 * (deckle - 0.5) + 0.12 * (mote - 0.5);
                }
                else
                {
                    // Metal: szczotkowana ziarnistość i lekki połysk.
                    double coarse = Noise(u, v, 4, 256, 5), fine = Noise(u, v, 10, 128, 6);
                    double sheen = Noise(u, v, 2, 3, 7);
                    k = 1 + 0.07 * (coarse - 0.5) + 0.05 * (fine - 0.5) + 0.07 * (sheen - 0.5);
                }
                int idx = (j * n + i) * 4;
                // k can push a channel past 1, so Clamp keeps bytes in 0..255. For example, canvas
                // blue 0.86 with k = 1.2 gives 263, clamped to 255.
                px[idx] = (byte)Math.Clamp(pb * k * 255, 0, 255);      // BGR
                px[idx + 1] = (byte)Math.Clamp(pg * k * 255, 0, 255);
                px[idx + 2] = (byte)Math.Clamp(pr * k * 255, 0, 255);
                px[idx + 3] = 255;
            }
        }
        // Bgr32 still uses four bytes per pixel, hence the stride n * 4; the format does not use
        // the fourth byte.
        var bmp = BitmapSource.Create(n, n, 96, 96, PixelFormats.Bgr32, null, px, n * 4);
        bmp.Freeze();
        // An absolute viewport of n units shows each bitmap pixel at native size, and Tile repeats
        // the bitmap across the whole filled area.
        var tile = new ImageBrush(bmp)
        {
            TileMode = TileMode.Tile,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, n, n),
            Stretch = Stretch.Fill,
        };
        RenderOptions.SetBitmapScalingMode(tile, BitmapScalingMode.HighQuality);
        tile.Freeze();
        return tile;
    }
}
