/*
 * This class shadows the WPF message box for code in this namespace, so text and caption pass
 * through Loc.T before display while the buttons and icon pass through unchanged.
 */
namespace AssWin;

using System.Windows;

/// <summary>Prepass tłumaczenia dla komunikatów (patrz Loc.T).</summary>
internal static class MessageBox
{
    public static MessageBoxResult Show(string text, string caption = "",
        MessageBoxButton b = MessageBoxButton.OK, MessageBoxImage i = MessageBoxImage.None)
        => System.Windows.MessageBox.Show(Loc.T(text), Loc.T(caption), b, i);

    /// <summary>
    /// Owner overload: the dialog opens modal over the given window.
    /// </summary>
    public static MessageBoxResult Show(Window owner, string text, string caption = "",
        MessageBoxButton b = MessageBoxButton.OK, MessageBoxImage i = MessageBoxImage.None)
        => System.Windows.MessageBox.Show(owner, Loc.T(text), Loc.T(caption), b, i);
}
