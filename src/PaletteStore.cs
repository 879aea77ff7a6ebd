using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace AssWin
{
    internal class PaletteColor
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("hex")] public string Hex { get; set; } = "#000000";
    }

    internal class Palette
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("colors")] public List<PaletteColor> Colors { get; set; } = new();
    }

    /// <summary>Colour palettes; stored outside the exe (%AppData%), in the core's JSON form.</summary>
    internal static class PaletteStore
    {
        /// <summary>Empty until Load runs, because the defaults come from the core.</summary>
        public static List<Palette> Palettes { get; private set; } = new();

        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "AirbrushStencilStudio", "palettes.json");

        /// <summary>The core's built-in palettes, freshly parsed on every call.</summary>
        public static List<Palette> Defaults()
        {
            int n = Ass.ass_default_palettes_json(null, 0);
            var buf = new byte[n + 1];
            Ass.ass_default_palettes_json(buf, buf.Length);
            return JsonSerializer.Deserialize<List<Palette>>(Encoding.UTF8.GetString(buf, 0, n)) ?? new();
        }

        public static void Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var l = JsonSerializer.Deserialize<List<Palette>>(File.ReadAllText(FilePath));
                    // An empty list is not accepted: at least one palette must remain.
                    if (l != null && l.Count > 0)
                    {
                        Palettes = l;
                        return;
                    }
                }
            }
            catch { }
            // Reached on a missing file, an unreadable file, invalid JSON, or an empty list.
            Palettes = Defaults();
        }

        public static void Save(List<Palette> palettes)
        {
            // Palettes is replaced before writing, so memory holds the new list even if the write
            // fails.
            Palettes = palettes;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(Palettes));
            }
            // The list in memory stays; the user is told that it could not be written.
            catch (Exception ex) { MessageBox.Show(ex.Message, "Paletten verwalten", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>Hands the palettes to a session, in the same JSON form as the defaults.</summary>
        public static void Push(long h) => Ass.ass_set_palettes_json(h, JsonSerializer.Serialize(Palettes));
    }
}
