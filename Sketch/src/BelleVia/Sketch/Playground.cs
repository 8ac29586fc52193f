using System.Windows.Input;
using System.Windows.Media;

namespace BelleVia.Sketch;

/// <summary>
/// The drawing surface of a canvas window: holds the elements and follows the mouse over it.
/// </summary>
internal sealed class Playground
{
    public Playground(System.Windows.Controls.Canvas canvas)
    {
        Canvas = canvas;
        // Preview events run before the handlers Canvas adds, so those read the new position.
        canvas.PreviewMouseMove += (s, e) => Track(e);
        canvas.PreviewMouseDown += (s, e) => Track(e);
        canvas.PreviewMouseWheel += (s, e) => Wheel += e.Delta / 120.0;
    }

    void Track(MouseEventArgs e)
    {
        var p = e.GetPosition(Canvas);
        MouseX = p.X;
        MouseY = p.Y;
    }

    /// <summary>
    /// The WPF canvas that shows the elements.
    /// </summary>
    public System.Windows.Controls.Canvas Canvas { get; }

    public double ActualWidth => Canvas.ActualWidth;

    public double ActualHeight => Canvas.ActualHeight;

    /// <summary>
    /// The last mouse position over the playground.
    /// </summary>
    public double MouseX { get; private set; }

    public double MouseY { get; private set; }

    /// <summary>
    /// The wheel turned so far, in notches (one notch is 1).
    /// </summary>
    public double Wheel { get; private set; }

    public Brush Background
    {
        get => Canvas.Background;
        set => Canvas.Background = value;
    }

    public void Clear() => Canvas.Children.Clear();

    /// <summary>
    /// Shows the element; elements recorded for a geometry being built are not shown.
    /// </summary>
    public void Add(Elem elem)
    {
        if (!elem.Building) Canvas.Children.Add(elem.Visual);
    }
}
