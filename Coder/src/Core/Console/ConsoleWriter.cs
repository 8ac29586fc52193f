/*
 * Turns a TextWriter into a WPF output window, so text written to it appears in a window that
 * shows itself on first output. Each write first checks whether a running script must stop, then
 * marshals the append onto the window's dispatcher.
 */
using Coder.Core.Programming;
using BelleVia.Sketch;
using System.IO;
using System.Text;
using System.Windows.Threading;

namespace Coder.Core.Console
{
    public class ConsoleWriter : TextWriter
    {
        private readonly ConsoleWriterOutput window = new ConsoleWriterOutput();
        public ConsoleWriterOutput Window => window;

        public override void Write(char value)
        {
            // Checking before writing makes a stopped script halt at its next output.
            StopIfRequested();
            Write<char>(value);
        }

        public override void Write(string value)
        {
            StopIfRequested();
            // Any failure while appending a string is swallowed, but the stop check above sits
            // outside this try, so it still throws.
            try
            {
                Write<string>(value);
            }
            catch { }
        }

        // Append the text to the box, then give the dispatcher a short idle slot so the user sees output
        // while a script streams lines.
        private void Write<T>(T value)
        {
            window.Dispatcher.Invoke(() =>
            {
                // A window that has truly closed is never shown again, while a hidden one is.
                if (!window.IsVisible && !window.IsClosed)
                {
                    window.Show();
                    window.Activate();
                }
                window.Output.Text += value;
                window.Output.CaretIndex = window.Output.Text.Length;
                window.Output.ScrollToEnd();
            });
            window.Dispatcher.Invoke(() => { }, System.TimeSpan.FromMilliseconds(30), DispatcherPriority.SystemIdle);
        }

        private static void StopIfRequested()
        {
            if (Interpreter.IsRunning) ScriptDebug.ThrowIfStopped();
        }

        public override Encoding Encoding => Encoding.ASCII;
    }
}
