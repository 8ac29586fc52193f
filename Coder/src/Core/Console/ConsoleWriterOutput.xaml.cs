/*
 * Provides the console output window, which hides instead of closing and zooms its text with Ctrl
 * and the mouse wheel.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Coder.Core.Console
{
    /// <summary>
    /// Interaction logic for ConsoleWriterOutput.xaml
    /// </summary>
    public partial class ConsoleWriterOutput : Window
    {
        public bool IsClosed { get; private set; } = false;

        public ConsoleWriterOutput()
        {
            InitializeComponent();
            // The owner is set once the window is loaded, which ties it to the application's main
            // window.
            Loaded += (s, e) => Owner = Application.Current.MainWindow;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            Output.Text = string.Empty;
            Hide();
            // Cancelling keeps this window object reusable; the text cleared above makes the next
            // show start empty.
            e.Cancel = true;
        }

        private void OnClosed(object sender, System.EventArgs e)
        {
            // Only reached when a close is not cancelled; ConsoleWriter then stops reopening the
            // window.
            IsClosed = true;
        }

        private void OnZoom(object sender, MouseWheelEventArgs e)
        {
            var textBox = sender as TextBox;

            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Each wheel event changes the size by one and keeps it within 6 to 72; for
                // example, at 72 a further upward scroll does nothing.
                if (e.Delta > 0)
                {
                    if (textBox.FontSize + 1 > 72) return;
                    textBox.FontSize += 1;
                }
                else if (e.Delta < 0)
                {
                    if (textBox.FontSize - 1 < 6) return;
                    textBox.FontSize -= 1;
                }
            }
        }
    }
}
