/*
 * Holds the shared list of material profiles, starting from built-in defaults, and keeps it as
 * JSON in a folder under the user's application data. Load replaces the list with the file's
 * contents when they pass its checks. Save replaces the list with the one passed in and then
 * writes it out. Find looks up a profile by exact name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace AssWin
{
    /// <summary>Material profiles with cutting speed; stored outside the exe (%AppData%).</summary>
    internal static class MaterialStore
    {
        public static List<Mat> Items { get; private set; } = Defaults();

        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "AirbrushStencilStudio", "materials.json");

        /// <summary>
        /// Each call builds new objects, so callers can change or keep the result without affecting
        /// later defaults.
        /// </summary>
        public static List<Mat> Defaults() => new()
        {
            new() { Name = "Mylar-Folie 0.125 mm (Laser)",   Speed = 50, Bridge = 5, Frame = 20, Bleed = 1, Clean = 2 },
            new() { Name = "Mylar-Folie 0.190 mm (Laser)",   Speed = 35, Bridge = 6, Frame = 25, Bleed = 1, Clean = 2 },
            new() { Name = "Schablonenkarton 250g (Laser)",  Speed = 60, Bridge = 8, Frame = 20, Bleed = 1, Clean = 1 },
            new() { Name = "Klebefolie / Maskierfilm (Plotter)", Speed = 40, Bridge = 0, Frame = 15, Bleed = 1, Clean = 1 },
            new() { Name = "Acrylglas 2.0 mm (Laser Schablone)", Speed = 15, Bridge = 10, Frame = 30, Bleed = 1, Clean = 3 }
        };

        /// <summary>
        /// A missing file, a read or parse error, an empty list, or any profile with a blank name
        /// all lead to the defaults; the file itself is not changed.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var l = JsonSerializer.Deserialize<List<Mat>>(File.ReadAllText(FilePath));
                    if (l != null && l.Count > 0 && l.All(m => !string.IsNullOrWhiteSpace(m.Name)))
                    {
                        Items = l;
                        return;
                    }
                }
            }
            catch { }
            Items = Defaults();
        }

        public static void Save(List<Mat> items)
        {
            Items = items;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(Items));
            }
            // The list in memory stays; the user is told that it could not be written.
            catch (Exception ex) { MessageBox.Show(ex.Message, "Materialprofile", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and it returns the first profile with that name or
        /// null when none matches.
        /// </summary>
        public static Mat? Find(string name) => Items.FirstOrDefault(m => m.Name == name);
    }
}
