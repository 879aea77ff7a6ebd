/*
 * A modal dialog, built entirely in code, that asks for a name. Value stays empty unless OK
 * accepts non-blank trimmed text and sets DialogResult, which closes the window with ShowDialog
 * returning true. Cancel closes it through IsCancel, leaving Value empty. The window is fixed at
 * 380 wide and takes its height from its content.
 */
using System.Windows;
using System.Windows.Controls;

namespace AssWin
{
    /// <summary>Asks for a name; OK gives the trimmed text and is refused while it is empty.</summary>
    internal class NameDialog : Window
    {
        private readonly TextBox _box = new() { Padding = new Thickness(3), Margin = new Thickness(0, 6, 0, 0) };

        public string Value { get; private set; } = "";

        public NameDialog(string title, string prompt, string initial)
        {
            Title = title;
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock { Text = prompt });
            _box.Text = initial;
            panel.Children.Add(_box);

            var bottom = new StackPanel { Orientation = Orientation.Horizontal,
                                          HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            var ok = new Button { Content = "OK", Width = 90, Padding = new Thickness(4), IsDefault = true };
            var cancel = new Button { Content = "Abbrechen", Width = 90, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(4), IsCancel = true };
            ok.Click += (_, _) =>
            {
                string v = _box.Text.Trim();
                // An empty name is refused: the dialog stays open.
                if (v.Length == 0) return;
                Value = v;
                // Setting DialogResult on a modal window closes it, and ShowDialog then returns
                // true.
                DialogResult = true;
            };
            bottom.Children.Add(ok); bottom.Children.Add(cancel);
            panel.Children.Add(bottom);
            Content = panel;

            // Selecting all the text on load means typing replaces the initial name instead of
            // adding to it.
            Loaded += (_, _) => { _box.Focus(); _box.SelectAll(); };
            Loc.Track(this);
        }
    }
}
