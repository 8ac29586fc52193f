using System.IO;
using System.Windows;

namespace Coder.Core.Console
{
    /// <summary>
    /// The pair of ConsoleWriter: Console.ReadLine and Console.Read of a script ask for the text in a
    /// small input window.
    /// </summary>
    public class ConsoleReader : TextReader
    {
        public override string ReadLine() => Ask(int.MaxValue);

        /// <summary>
        /// One character; an empty answer counts as the Enter key.
        /// </summary>
        public override int Read()
        {
            var text = Ask(1);
            return text.Length > 0 ? text[0] : '\n';
        }

        private static string Ask(int maxLen) => Application.Current.Dispatcher.Invoke(() =>
        {
            var input = new ConsoleReaderInput(maxLen);
            // A hidden main window cannot own the dialog.
            if (Application.Current.MainWindow is { IsVisible: true } owner) input.Owner = owner;
            input.ShowDialog();
            return input.Input.Text;
        });
    }
}
