using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace AssWin
{
    /// <summary>A named snapshot of the window's settings.</summary>
    internal sealed class Preset
    {
        public string Name { get; set; } = "";
        public MainWindow.SettingsState State { get; set; }
    }

    /// <summary>User presets and the info choice; stored outside the exe (%AppData%).</summary>
    internal static class PresetStore
    {
        public static List<Preset> Items { get; private set; } = new();

        private static string Dir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "AirbrushStencilStudio");
        private static string FilePath => Path.Combine(Dir, "presets.json");
        // The "i" choice has its own file, because Loc rewrites settings.json with the language alone.
        private static string InfoPath => Path.Combine(Dir, "info.json");

        public static void Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var l = JsonSerializer.Deserialize<List<Preset>>(File.ReadAllText(FilePath));
                    if (l != null) { Items = l; return; }
                }
            }
            catch { }
            // A missing file, an unreadable file or invalid JSON gives no presets.
            Items = new();
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(Items));
            }
            // The list in memory stays; the user is told that it could not be written.
            catch (Exception ex) { MessageBox.Show(ex.Message, "Voreinstellung", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>None stored, or unreadable, means off.</summary>
        public static bool LoadInfo()
        {
            try { return File.Exists(InfoPath) && JsonSerializer.Deserialize<bool>(File.ReadAllText(InfoPath)); }
            catch { return false; }
        }

        public static void SaveInfo(bool on)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(InfoPath, JsonSerializer.Serialize(on));
            }
            catch { /* ignore */ }
        }
    }
}
