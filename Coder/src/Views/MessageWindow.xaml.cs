/*
 * Shows a modal message box built entirely in code and returns the caption of the button the user
 * chose. The constructor places the text above a right-aligned button row. Each button's click
 * handler stores its label in _result and closes the window, and Show reads _result after
 * ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Coder.Views
{
    /// <summary>
    /// Schlichter Meldungsdialog in eigenem Fenster.
    /// </summary>
    public sealed class MessageWindow : Window
    {
        private string _result;

        private MessageWindow(string text, string title, string[] buttons)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;

            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // The first button reacts to Enter and the last to Escape; with a single button, both
            // apply to it.
            for (int i = 0; i < buttons.Length; i++)
            {
                var label = buttons[i];
                var button = new Button
                {
                    Content = label, MinWidth = 72, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(8, 0, 0, 0),
                    IsDefault = i == 0, IsCancel = i == buttons.Length - 1,
                };
                // Captures label per iteration, so each handler records its own caption.
                button.Click += (_, _) => { _result = label; Close(); };
                panel.Children.Add(button);
            }

            var buttonRow = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0)),
                Padding = new Thickness(10),
                Child = panel,
            };
            // The button row is added first and docked to the bottom, so the text fills the
            // remaining space.
            DockPanel.SetDock(buttonRow, Dock.Bottom);
            var dock = new DockPanel { MinWidth = 300, MaxWidth = 460 };
            dock.Children.Add(buttonRow);
            dock.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 16, 12, 22) });
            Content = dock;
        }

        public static string Show(Window owner, string text, string title, params string[] buttons)
        {
            var dialog = new MessageWindow(text, title, buttons);
            // An owner is set only when it is visible.
            if (owner != null && owner.IsVisible) dialog.Owner = owner;
            dialog.ShowDialog();
            // Closing through the title bar leaves _result null, which is reported as the last
            // button, the same answer Escape gives. For example, Show(w, t, c, "Ja", "Nein")
            // returns "Nein" when the window is simply closed.
            return dialog._result ?? buttons[buttons.Length - 1];
        }
    }
}
