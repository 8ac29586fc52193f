using System.IO;
using System.Windows;
using Coder.Core.Programming;
using Microsoft.Win32;

namespace Coder.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Export: the script written as a Windows program (Interpreter.Export) and stamped with the
        /// Coder icon. Compile errors are printed to the output window, as on Run.
        /// </summary>
        private async void OnExport(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Title = "Exportieren", Filter = "Programm (*.exe)|*.exe", DefaultExt = ".exe" };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                if (!await Interpreter.Export(Editor.Text, dialog.FileName, Confirm))
                    MessageWindow.Show(this, "Das Skript hat Fehler (siehe Ausgabe) und wurde nicht exportiert.", "Exportieren", "OK");
                else if (!ExecutableIcon.Apply(dialog.FileName))
                    MessageWindow.Show(this, "Das Programm ist geschrieben, aber ohne das Coder-Symbol.", "Exportieren", "OK");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageWindow.Show(this, ex.Message, "Exportieren", "OK");
            }
        }
    }
}
