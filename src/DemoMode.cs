/*
 * Gates export and output in the demo build. On is a compile-time constant, and Block shows an
 * information box and always returns true.
 */
using System.Windows;

namespace AssWin;

public static class DemoMode
{
    public const bool On = true;
    public static bool Block()
    {
        MessageBox.Show(Loc.T("Das ist die Demo-Version: Export und Ausgabe sind nur in der Vollversion möglich.\n\nAlles andere – Berechnen, Vorschau, Bearbeiten, Analyse, Speichern und Öffnen von Projekten – funktioniert wie in der Vollversion."),
            Loc.T("Demo-Version"), MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }
}
