using System.Windows;
using Coder.Core.Console;
using Coder.Core.Editor;

namespace Coder.Views
{
    /// <summary>
    /// The editor with its debug markers, IntelliSense and AI comments; a script's console output
    /// and input go through the console windows.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly DebugMarkers _markers;
        private readonly Intellisense _intellisense;
        private readonly AiEditor _ai;
        private readonly ConsoleWriter _output = new ConsoleWriter();
        private readonly ConsoleReader _input = new ConsoleReader();

        public MainWindow()
        {
            InitializeComponent();
            _markers = new DebugMarkers(Editor);
            _intellisense = new Intellisense(Editor, Reference.Instance);
            _ai = new AiEditor(Editor, _markers);
            System.Console.SetOut(_output);
            System.Console.SetIn(_input);
        }
    }
}
