/*
 * Declares the native entry points of the StencilBridge library for .NET interop. Session
 * functions take the long handle from ass_session_create as their first argument. Version, error,
 * palette, format and spray-gun queries need no handle. Strings go in as UTF-8. Results come back
 * as int codes, as out parameters, or as data written into arrays the caller allocates, usually
 * with their length passed alongside. LastError is the only managed helper: it reads the shared
 * error text with a length query followed by a fill call.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AssWin;

/// <summary>
/// P/Invoke gegen StencilBridge.dll – exakt dieselbe „C API" wie StencilBridge.h.
/// Session-Handle: Pointer als long.
/// </summary>
internal static class Ass
{
    /// <summary>
    /// Library name without an extension: on Windows the loader appends .dll and searches the
    /// standard locations, including PATH, which App adjusts at startup.
    /// </summary>
    private const string D = "StencilBridge";

    /// <summary>
    /// Every declaration uses Cdecl, so the caller removes the arguments from the stack, and each
    /// must match how the native side exports it.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_version();
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_last_error(byte[]? buf, int len);

    /// <summary>
    /// The handle is a native pointer carried as a 64-bit long. It is passed unchanged as h to the
    /// session functions and finally to ass_session_destroy.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern long ass_session_create();
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern void ass_session_destroy(long h);

    /// <summary>
    /// MarshalAs LPUTF8Str overrides CharSet.Ansi for these string parameters. Paths, keys and
    /// values therefore reach the library as null-terminated UTF-8, not in the system ANSI code
    /// page.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ass_set_image_file(long h, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ass_load_project(long h, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ass_save_project(long h, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ass_set_double(long h, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, double v);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ass_set_string(long h, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string v);

    /// <summary>
    /// Width and height come back through out parameters rather than through the return value.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_image_size(long h, out int w, out int ht);
    /// <summary>
    /// The byte array is blittable, so it is pinned for the call and the library writes into it in
    /// place. len tells it how many bytes the array holds.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_image_bgra(long h, byte[] buf, int len);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_compute(long h);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_work_size(long h, out int w, out int ht);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_layer_count(long h);
    /// <summary>
    /// This returns long rather than int, so a value up to 64 bits wide comes back directly.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern long ass_layer_color(long h, int index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_layer_mask(long h, int index, int part, byte[] buf, int len);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_layer_suggest(long h, int[] outv);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_layer_part_count(long h, int index, int part);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_layer_part_mask(long h, int index, int part, int k, byte[] buf, int len);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ass_edit_flatten(long h, int x, int y, double tol, double drift, int useColor, int r, int g, int b);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ass_edit_replace(long h, int x, int y, int r, int g, int b, double tol);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_edit_begin(long h);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_edit_end(long h);
    /// <summary>
    /// The native side receives only a pointer to the first double, so the number of points has to
    /// travel separately in count.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ass_edit_brush(long h, double[] pts, int count, double radius, int r, int g, int b, double smartTol);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_edit_undo(long h);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_edit_redo(long h);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ass_set_image_bgra(long h, int w, int ht, byte[] buf, int len);

    /// <summary>Letzte Swift-Fehlermeldung – IMMER zusammen mit ihrem Fehlercode holen:
    /// der geteilte Puffer wird bei jedem API-Aufruf neu beschrieben (Schnappschuss-Regel).</summary>
    public static string LastError()
    {
        // Passing null and 0 returns the byte length n of the message, which sizes the buffer
        // below.
        int n = ass_last_error(null, 0);
        // One extra byte leaves room for a terminating zero. With n = 5, the buffer holds 6 bytes.
        var buf = new byte[n + 1];
        ass_last_error(buf, buf.Length);
        // Only the first n bytes are decoded, so the terminator does not end up in the string.
        // With n = 0, the result is an empty string.
        return Encoding.UTF8.GetString(buf, 0, n);
    }

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_layer_name(long h, int index, byte[] buf, int len);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ass_layer_set_name(long h, int index, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ass_layer_set_color(long h, int index, int r, int g, int b);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_layer_move(long h, int from, int to);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_layer_sort_light_to_dark(long h);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ass_bridge_add(long h, int index, double x0, double y0, double x1, double y1, int snap, double[] outPts);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_bridge_remove_last(long h, int index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_mask_stroke(long h, double x, double y, double r, int add);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_mask_clear(long h);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_mask_count(long h);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_mask_get(long h, double[] output, int maxCount);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_bridge_count(long h, int index);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_layer_recipe(long h, int index, byte[] buf, int len);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ass_layer_set_recipe(long h, int index, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    /// <summary>
    /// These two JSON queries and the spray-gun functions take no session argument, so they work
    /// without a handle.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_default_palettes_json(byte[] buf, int len);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ass_set_palettes_json(long h, [MarshalAs(UnmanagedType.LPUTF8Str)] string json);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_foil_count(long h);
    /// <summary>
    /// Two results of different types come back through out parameters: meters as a double and
    /// seconds as an int.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_cut_stats(long h, out double meters, out int seconds);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_formats_json(byte[] buf, int len);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_has_split(long h);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_layer_in_master(long h, int index);
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_layer_set_in_master(long h, int index, int include);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_spray_render(long h);
    /// <summary>
    /// buf is declared nullable, so callers can pass null, the same form LastError uses for its
    /// length query.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_spray_stage_bgra(long h, int stage, byte[]? buf, int len);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_spray_gun_count();
    /// <summary>
    /// The two text buffers each have their own length argument, and any of the three arrays may be
    /// passed as null.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ass_spray_gun(int index, byte[]? idBuf, int idLen, byte[]? titleBuf, int titleLen, double[]? outVals);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ass_export(long h, [MarshalAs(UnmanagedType.LPUTF8Str)] string folder);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)] public static extern int ass_layer_has_b(long h, int index);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ass_workshop(long h, double minWebMM, double fanMM, double nozzleMM, byte[]? buf, int len);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ass_fix_weak(long h, int widen, double minWebMM);

    /// <summary>
    /// luma is a float array, so the native side receives 32-bit floats, unlike the double arrays
    /// elsewhere. n travels alongside it.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ass_calibrate_spray(long h, float[] luma, int n, double[] output);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ass_layer_paths(long h, int index, int part, double[] buf, int maxCount);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ass_family_select(long h, int x, int y, int byHue, double tol, int connected, byte[] buf, int len);

    [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ass_family_apply(long h, int x, int y, int byHue, double tol, int connected,
                                              int useColor, int r, int g, int b);

    /// <summary>
    /// The arguments are matched by position, so the order of the UTF-8 folder string, bedW, bedH
    /// and overlapMM must match the native signature exactly.
    /// </summary>
    [DllImport(D, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ass_tile_export(long h, [MarshalAs(UnmanagedType.LPUTF8Str)] string folder,
                                             double bedW, double bedH, double overlapMM);
}
