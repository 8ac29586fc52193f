using System.Windows;

namespace BelleVia;

/// <summary>
/// The window of a sketch: the playground on top and the console that PrintLn writes to below.
/// </summary>
public partial class CanvasWindow : Window
{
    public CanvasWindow()
    {
        InitializeComponent();
        // A click on the playground gives it the keyboard back, for example after the console
        // was clicked.
        Playground.MouseDown += (s, e) => Playground.Focus();
    }
}
