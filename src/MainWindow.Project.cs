using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace AssWin
{
    /// <summary>Projekt speichern (.abstencil).</summary>
    public partial class MainWindow : Window
    {
        // Base name of the opened image or project; names the files offered for saving.
        string _lastBase = "";

        private void SaveProject_Click(object sender, RoutedEventArgs e) => SaveProjectDialog();

        /// <summary>true only when the project was saved.</summary>
        private bool SaveProjectDialog()
        {
            var dlg = new SaveFileDialog { Filter = "ASS-Projekt (*.abstencil)|*.abstencil", FileName = _lastBase };
            if (dlg.ShowDialog(this) != true) return false;
            // The file holds the current settings.
            ApplySettings();
            if (Ass.ass_save_project(_h, dlg.FileName) != 0)
            {
                MessageBox.Show(Ass.LastError(), "Projekt konnte nicht gespeichert werden", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            _dirty = false;
            Status.Text = "Projekt gespeichert: " + Path.GetFileName(dlg.FileName);
            return true;
        }
    }
}
