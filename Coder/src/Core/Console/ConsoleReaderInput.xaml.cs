using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Coder.Core.Console
{
    /// <summary>
    /// Interaction logic for ConsoleReaderInput.xaml
    /// </summary>
    public partial class ConsoleReaderInput : Window
    {
        private readonly int _maxLen;

        public ConsoleReaderInput(int maxLen = int.MaxValue)
        {
            InitializeComponent();
            _maxLen = maxLen;
            // WindowStyle is None, so there is no title bar; dragging anywhere on the window with the
            // left button moves it.
            this.MouseDown += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); };
            Input.Focus();
        }

        private void OnOK(object sender, RoutedEventArgs e) => Close();

        private void OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
            var textBox = sender as TextBox;
            // Wired to PreviewKeyUp, so the key that brings the text to exactly _maxLen is already
            // in the box. Reaching the limit beeps and closes the window.
            if (textBox.Text.Length == _maxLen)
            {
                System.Media.SystemSounds.Beep.Play();
                OnOK(null, null);
                e.Handled = true;
            }
        }
    }
}
