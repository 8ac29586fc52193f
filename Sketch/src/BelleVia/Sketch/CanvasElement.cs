using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace BelleVia.Sketch;

/// <summary>
/// Wrapper for Elem alike P5.js elements
/// </summary>
public class CanvasElement
{
    #region Members

    /// <summary>
    /// The wrapped element. Every property and method here reads and writes straight through to it,
    /// so the wrapper keeps no position or size of its own and any change made elsewhere on the
    /// element shows up here at once.
    /// </summary>
    private readonly Elem _element;
    /// <summary>
    /// Rotation built up by Rotate. It starts as identity and every call multiplies into it, so
    /// rotations add up instead of replacing the previous one. Nothing in this class resets it.
    /// </summary>
    private Matrix _ownTransform = Matrix.Identity;
    #endregion

    #region Constructors

    /// <summary>
    /// Internal, so user code gets wrappers only from the drawing calls that return a
    /// CanvasElement.
    /// </summary>
    internal CanvasElement(Elem element) => _element = element;

    #endregion

    #region Properties

    /// <summary>
    /// X and Y are the element's Left and Top, so their meaning depends on how the element was
    /// placed.
    /// </summary>
    public double X { get => _element.Left; set => _element.Left = value; }

    public double Y { get => _element.Top; set => _element.Top = value; }

    public double Width { get => _element.Width; set => _element.Width = value; }

    public double Height { get => _element.Height; set => _element.Height = value; }

    #endregion

    #region Methods

    #region Styling 

    /// <summary>
    /// Sets the primary drawing color as RGBA.
    /// </summary>
    public void Fill(double r, double g, double b, double a)
    {
        // Elements that are not shapes ignore fill without an error. Each channel goes through
        // Canvas.ToByte, and FromArgb takes alpha first. The RGB overload passes 255 as alpha.
        if (_element.IsShape)
            _element.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(Canvas.ToByte(a), Canvas.ToByte(r), Canvas.ToByte(g), Canvas.ToByte(b)));
    }

    /// <summary>
    /// Sets the primary drawing color as RGB.
    /// </summary>
    public void Fill(double r, double g, double b) => Fill(r, g, b, 255);

    /// <summary>
    /// Sets the primary drawing color as gray.
    /// </summary>
    public void Fill(double c) => Fill(c, c, c);

    /// <summary>
    /// Sets the primary drawing color as gray and alpha.
    /// </summary>
    public void Fill(double gray, double alpha) => Fill(gray, gray, gray, alpha);

    /// <summary>
    /// Sets the primary drawing color to color name.
    /// </summary>
    public void Fill(string color)
    {
        if (_element.IsShape)
        {
            var brushes = typeof(System.Windows.Media.Brushes);
            // The name is looked up as a static property of System.Windows.Media.Brushes, for
            // example "Red". The lookup is case-sensitive. An unknown name makes GetProperty
            // return null, so GetValue throws NullReferenceException, and a null name throws
            // ArgumentNullException.
            _element.Fill = brushes.GetProperty(color).GetValue(null, null) as System.Windows.Media.Brush;
        }
    }

    /// <summary>
    /// Sets the pen color as RGBA.
    /// </summary>
    public void Stroke(double r, double g, double b, double a)
    {
        if (_element.IsShape)
            _element.Stroke = new SolidColorBrush(System.Windows.Media.Color.FromArgb(Canvas.ToByte(a), Canvas.ToByte(r), Canvas.ToByte(g), Canvas.ToByte(b)));
    }

    /// <summary>
    /// Sets the pen color as gray and alpha.
    /// </summary>
    public void Stroke(double gray, double alpha) => Stroke(gray, gray, gray, alpha);

    /// <summary>
    /// Sets the pen color as RGB.
    /// </summary>
    public void Stroke(double r, double g, double b) => Stroke(r, g, b, 255);

    /// <summary>
    /// Sets the pen color as gray.
    /// </summary>
    public void Stroke(double c) => Stroke(c, c, c);

    /// <summary>
    /// Sets the pen color to color name.
    /// </summary>
    public void Stroke(string color)
    {
        if (_element.IsShape)
        {
            var brushes = typeof(System.Windows.Media.Brushes);
            // Uses the same Brushes lookup as Fill(string). NoStroke depends on it by passing
            // "Transparent".
            _element.Stroke = brushes.GetProperty(color).GetValue(null, null) as Brush;
        }
    }

    /// <summary>
    /// Disables drawing the stroke (outline).
    /// </summary>
    public void NoStroke() => Stroke("Transparent");

    /// <summary>
    /// Sets the pen width.
    /// </summary>
    public void StrokeWeight(double w)
    {
        // Elements that are not shapes ignore the width without an error.
        if (_element.IsShape)
            _element.StrokeThickness = w;
    }
    #endregion

    #region Content

    /// <summary>
    /// Paints text or object.
    /// </summary>
    public void Text(object text)
    {
        // The value is used differently for each kind. A text element shows it, an image element
        // treats it as a path to load, and any other kind puts it in the tooltip. A null argument
        // throws at ToString.
        if (_element.Kind == ElemKinds.Text)
            _element.Text = text.ToString();
        else if (_element.Kind == ElemKinds.Image)
            _element.Source = ImageLoader.Load(text.ToString());
        else
            _element.Visual.ToolTip = text.ToString();
    }

    /// <summary>
    /// Paints an image on an image element.
    /// </summary>
    public void Image(string path)
    {
        // Unlike the styling methods, this throws for the wrong kind of element instead of
        // ignoring the call.
        if (_element.Kind == ElemKinds.Image)
            _element.Source = ImageLoader.Load(path);
        else
            throw new InvalidOperationException("You cannot use " + ElementTypeName() + " with the image method");
    }

    /// <summary>
    /// Gets element type name
    /// </summary>
    private string ElementTypeName()
    {
        // Used only to build the exception message in Image. Model and Path share one name, and
        // every kind not listed falls to the Image name.
        switch (_element.Kind)
        {
            case ElemKinds.Ellipse:
                return "System.Windows.Shapes.Ellipse";
            case ElemKinds.Rect:
                return "System.Windows.Shapes.Rectangle";
            case ElemKinds.Line:
                return "System.Windows.Shapes.Line";
            case ElemKinds.Polygon:
                return "System.Windows.Shapes.Polygon";
            case ElemKinds.Polyline:
                return "System.Windows.Shapes.Polyline";
            case ElemKinds.Model:
            case ElemKinds.Path:
                return "System.Windows.Shapes.Path";
            case ElemKinds.Text:
                return "System.Windows.Controls.TextBlock";
            default:
                return "System.Windows.Controls.Image";
        }
    }

    /// <summary>
    /// Sets position
    /// </summary>
    public void Move(double x, double y)
    {
        X = x;
        Y = y;
    }

    /// <summary>
    /// Sets size
    /// </summary>
    public void Resize(double width, double height)
    {
        _element.Width = width;
        _element.Height = height;
    }

    /// <summary>
    /// Sets the scale
    /// </summary>
    public void Scale(double scale) => Scale(scale, scale);

    /// <summary>
    /// Sets the scale
    /// </summary>
    public void Scale(double scaleX, double scaleY)
    {
        if (scaleX < 0)
            scaleX = Math.Abs(scaleX);
        if (scaleY < 0)
            scaleY = Math.Abs(scaleY);
        // Multiplies the current size, so repeated calls compound. Scale(2) twice on 10×10 gives
        // 40×40. Negative factors are made positive above, so Scale(-2, 0.5) on 40×20 gives 80×10
        // and never mirrors. A zero factor collapses that side to zero.
        Resize(Width * scaleX, Height * scaleY);
    }

    /// <summary>
    /// Sets the rotation
    /// </summary>
    public void Rotate(double angle)
    {
        // RotateTransform takes degrees and the angle is in radians, so Rotate(Math.PI / 2) turns by
        // 90 degrees. The pivot is the centre at the time of the call, (20, 10) for a
        // 40×20 element. A later Resize does not move pivots already folded into the matrix. The
        // new rotation is multiplied on the right, so it applies after earlier ones.
        _ownTransform *= new RotateTransform(angle * 180 / Math.PI, _element.Width / 2, _element.Height / 2).Value;
        // Assigns the whole accumulated matrix each time, so the element always gets the full
        // composition and not only the latest step.
        _element.OwnTransform = _ownTransform;
    }

    /// <summary>
    /// Moves the element
    /// </summary>
    public void Translate(double offsetX, double offsetY) => Move(X + offsetX, Y + offsetY);
    #endregion

    #region P5.js Short Api
    /// <summary>
    /// short for x
    /// </summary>
    public double x() => X;

    /// <summary>
    /// short for y
    /// </summary>
    public double y() => Y;

    /// <summary>
    /// short for width
    /// </summary>
    public double width() => Width;

    /// <summary>
    /// short for height
    /// </summary>
    public double height() => Height;

    /// <summary>
    /// short for Fill
    /// </summary>
    public void fill(double r, double g, double b, double a) => Fill(r, g, b, a);

    /// <summary>
    /// short for Fill
    /// </summary>
    public void fill(double r, double g, double b) => Fill(r, g, b);

    /// <summary>
    /// short for Fill
    /// </summary> 
    public void fill(double c) => Fill(c);

    /// <summary>
    /// short for Fill
    /// </summary> 
    public void fill(double gray, double alpha) => Fill(gray, alpha);

    /// <summary>
    /// short for Fill
    /// </summary>
    public void fill(string color) => Fill(color);

    /// <summary>
    /// short for Stroke
    /// </summary>
    public void stroke(double r, double g, double b, double a) => Stroke(r, g, b, a);

    /// <summary>
    /// short for Stroke
    /// </summary>
    public void stroke(double gray, double alpha) => Stroke(gray, alpha);

    /// <summary>
    /// short for Stroke
    /// </summary>
    public void stroke(double r, double g, double b) => Stroke(r, g, b);

    /// <summary>
    /// short for Stroke
    /// </summary>
    public void stroke(double c) => Stroke(c);

    /// <summary>
    /// short for Stroke
    /// </summary>
    public void stroke(string color) => Stroke(color);

    /// <summary>
    /// short for NoStroke
    /// </summary>
    public void noStroke() => NoStroke();

    /// <summary>
    /// short for StrokeWeight
    /// </summary>
    public void strokeWeight(double w) => StrokeWeight(w);

    /// <summary>
    /// short for text
    /// </summary>
    public void text(object text) => Text(text);

    /// <summary>
    /// short for Image
    /// </summary>
    public void image(string path) => Image(path);

    /// <summary>
    /// short for Move
    /// </summary>
    public void move(double x, double y) => Move(x, y);

    /// <summary>
    /// short for Resize
    /// </summary>
    public void resize(double width, double height) => Resize(width, height);

    /// <summary>
    /// short for Scale
    /// </summary>
    public void scale(double scale) => Scale(scale);

    /// <summary>
    /// short for Scale
    /// </summary>
    public void scale(double scaleX, double scaleY) => Scale(scaleX, scaleY);

    /// <summary>
    /// short for Rotate
    /// </summary>
    public void rotate(double angle) => Rotate(angle);

    /// <summary>
    /// short for Translate
    /// </summary>
    public void translate(double offsetX, double offsetY) => Translate(offsetX, offsetY);

    #endregion
    #endregion
}
