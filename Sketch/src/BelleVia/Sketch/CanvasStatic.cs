using System;

namespace BelleVia.Sketch;

/// <summary>
/// Provides Sketch API equivalent to P5.js
/// </summary>
public static class CanvasStatic
{
    #region Members

    /// <summary>
    /// Gets the cached canvas for usage in recalling approach.
    /// </summary>
    static Canvas _canvas;
    #endregion

    #region Constructors

    /// <summary>
    /// Creates the shared canvas on first use. Every public member except Key and KeyCode calls
    /// this first, so even reading Width or MouseX opens a canvas. Key and KeyCode return '\0' and
    /// KeyCodes.None while no canvas exists. After a canvas has closed, the next call builds a new
    /// Canvas instance. Nothing set on the closed one, such as fill, frame rate or callbacks, is
    /// copied to it.
    /// </summary>
    private static void CreateCanvasIfMissing()
    {
        // _canvas is null before the first call and after Closed has run. Otherwise it holds the
        // live canvas that every member forwards to.
        if (_canvas == null)
        {
            _canvas = new Canvas();
            // Subscribed once per instance, when that instance is created. Without it, _canvas
            // would keep pointing at the closed window and later calls would go to it instead of
            // opening a new canvas.
            _canvas.Closed += Closed;
        }
    }
    #endregion

    #region Methods

    /// <summary>
    /// Runs when the current canvas closes and resets the static state, so the next API call starts
    /// a new canvas.
    /// </summary>
    static void Closed()
    {
        // The callbacks are cleared through the static setters while _canvas still refers to the
        // closing canvas. That way the nulls are written to that instance and it no longer holds
        // the user's delegates.
        KeyPressed = null;
        MousePressed = null;
        Timer = null;
        Draw = null;
        // This line must stay last. Each setter above calls CreateCanvasIfMissing, and if _canvas
        // were already null, every one of them would create a new canvas during the close.
        _canvas = null;
        
    }
    #endregion
    #region Properties

    /// <summary>
    /// Gets and sets an action to redraw the canvas based on FPS.
    /// </summary>
    public static Action Draw { get { CreateCanvasIfMissing(); return _canvas.Draw; } set { CreateCanvasIfMissing(); _canvas.Draw = value; } }

    /// <summary>
    /// Gets and sets the action called when a key is pressed.
    /// </summary>
    public static Action KeyPressed { get { CreateCanvasIfMissing(); return _canvas.KeyPressed; } set { CreateCanvasIfMissing(); _canvas.KeyPressed = value; } }

    /// <summary>
    /// Gets and sets the action called when the mouse is pressed.
    /// </summary>
    public static Action MousePressed { get { CreateCanvasIfMissing(); return _canvas.MousePressed; } set { CreateCanvasIfMissing(); _canvas.MousePressed = value; } }

    /// <summary>
    /// Gets and sets the action called according to a timeout.
    /// </summary>
    public static Action Timer { get { CreateCanvasIfMissing(); return _canvas.Timer; } set { CreateCanvasIfMissing(); _canvas.Timer = value; } }

    /// <summary>
    /// gets the last key pressed.
    /// </summary>
    public static char Key => _canvas == null ? '\0' : _canvas.Key;

    /// <summary>
    /// Gets a code of the pressed key.
    /// </summary>
    public static KeyCodes KeyCode => _canvas == null ? KeyCodes.None : _canvas.KeyCode;

    /// <summary>
    ///  Calls Draw() in a loop.
    /// </summary>
    public static void Loop() { CreateCanvasIfMissing(); _canvas?.Loop(); }

    /// <summary>
    /// Stops Draw action to be called.
    /// </summary>
    public static void NoLoop() { CreateCanvasIfMissing(); _canvas?.NoLoop(); }

    /// <summary>
    /// Sets the number of frames to be called per secon.
    /// </summary>
    public static void FrameRate(double frameRate) { CreateCanvasIfMissing(); _canvas?.FrameRate(frameRate); }

    /// <summary>
    /// Gets the number of frames called per second.
    /// </summary>
    public static double FrameRate() { CreateCanvasIfMissing(); return _canvas.FrameRate(); }

    /// <summary>
    /// Gets the time in milliseconds between two frames.
    /// </summary>
    public static double FrameInterval() { CreateCanvasIfMissing(); return _canvas.FrameInterval(); }

    /// <summary>
    /// Gets the number of frames called after restart.
    /// </summary>
    public static double FrameCount() { CreateCanvasIfMissing(); return _canvas.FrameCount(); }

    /// <summary>
    /// Gets the time in milliseconds since the start of the sketch.
    /// </summary>
    public static long Millis() { CreateCanvasIfMissing(); return _canvas.Millis(); }

    /// <summary>
    /// Sets the canvas mode.
    /// </summary>
    public static void CanvasMode(CanvasModes mode) { CreateCanvasIfMissing(); _canvas.CanvasMode(mode); }

    /// <summary>
    /// Gets the canvas width.
    /// </summary>
    public static double Width { get { CreateCanvasIfMissing(); return _canvas.Width; } set { CreateCanvasIfMissing(); _canvas.Width = value; } }

    /// <summary>
    /// Gets the canvas height.
    /// </summary>
    public static double Height { get { CreateCanvasIfMissing(); return _canvas.Height; } set { CreateCanvasIfMissing(); _canvas.Height = value; } }

    /// <summary>
    /// Gets the canvas x position.
    /// </summary>
    public static double X { get { CreateCanvasIfMissing(); return _canvas.X; } set { CreateCanvasIfMissing(); _canvas.X = value; } }

    /// <summary>
    /// Gets the canvas y position.
    /// </summary>
    public static double Y { get { CreateCanvasIfMissing(); return _canvas.Y; } set { CreateCanvasIfMissing(); _canvas.Y = value; } }

    /// <summary>
    /// Gets the mouse x position.
    /// </summary>
    public static double MouseX { get { CreateCanvasIfMissing(); return _canvas.MouseX; } }

    /// <summary>
    /// Gets the mouse y position.
    /// </summary>
    public static double MouseY { get { CreateCanvasIfMissing(); return _canvas.MouseY; } }

    /// <summary>
    /// Gets true when the mouse is pressed.
    /// </summary>
    public static bool MouseIsPressed { get { CreateCanvasIfMissing(); return _canvas.MouseIsPressed; } }

    /// <summary>
    /// Gets what mouse button is pressed.
    /// </summary>
    public static MouseButtons MouseButton { get { CreateCanvasIfMissing(); return Sketch.Canvas.MouseButton; } }

    /// <summary>
    /// Gets true if when a key is pressed.
    /// </summary>
    public static bool KeyIsPressed { get { CreateCanvasIfMissing(); return _canvas.KeyIsPressed; } }
    #endregion

    #region Methods

    #region Styling 

    /// <summary>
    /// Sets the primary drawing color as RGBA.
    /// </summary>
    public static void Fill(double r, double g, double b, double a) { CreateCanvasIfMissing(); _canvas.Fill(r, g, b, a); }

    /// <summary>
    /// Sets the primary drawing color as RGB.
    /// </summary>
    public static void Fill(double r, double g, double b) => Fill(r, g, b, 255);

    /// <summary>
    /// Sets the primary drawing color as gray.
    /// </summary>
    public static void Fill(double c) => Fill(c, c, c);

    /// <summary>
    /// Sets the primary drawing color as gray and alpha.
    /// </summary>
    public static void Fill(double gray, double alpha) => Fill(gray, gray, gray, alpha);

    /// <summary>
    /// Sets the primary drawing color to color name.
    /// </summary>
    public static void Fill(string color) { CreateCanvasIfMissing(); _canvas.Fill(color); }

    /// <summary>
    /// Disables filling geometry to transparent.
    /// </summary>
    public static void NoFill() { CreateCanvasIfMissing(); _canvas.NoFill(); }

    /// <summary>
    /// Sets the pen color as RGBA.
    /// </summary>
    public static void Stroke(double r, double g, double b, double a) { CreateCanvasIfMissing(); _canvas.Stroke(r, g, b, a); }

    /// <summary>
    /// Sets the pen color as gray and alpha.
    /// </summary>
    public static void Stroke(double gray, double alpha) => Stroke(gray, gray, gray, alpha);

    /// <summary>
    /// Sets the pen color as RGB.
    /// </summary>
    public static void Stroke(double r, double g, double b) => Stroke(r, g, b, 255);

    /// <summary>
    /// Sets the pen color as gray.
    /// </summary>
    public static void Stroke(double c) => Stroke(c, c, c);

    /// <summary>
    /// Sets the pen color to color name.
    /// </summary>
    public static void Stroke(string color) { CreateCanvasIfMissing(); _canvas.Stroke(color); }

    /// <summary>
    /// Disables drawing the stroke (outline).
    /// </summary>
    public static void NoStroke() => Stroke("Transparent");

    /// <summary>
    /// Sets the pen width.
    /// </summary>
    public static void StrokeWeight(double w) { CreateCanvasIfMissing(); _canvas.StrokeWeight(w); }

    /// <summary>
    /// Sets the line cap.
    /// </summary>
    public static void StrokeCap(StrokeCaps strokeCap) { CreateCanvasIfMissing(); _canvas.StrokeCap(strokeCap); }

    /// <summary>
    /// Sets the line cap.
    /// </summary>
    public static void StrokeCap(int strokeCap) => StrokeCap((StrokeCaps)strokeCap);

    /// <summary>
    /// Sets the backdrop color as RGBA.
    /// </summary>
    public static void Background(double r, double g, double b, double a) { CreateCanvasIfMissing(); _canvas.Background(r, g, b, a); }

    /// <summary>
    /// Sets the backdrop color as RGB.
    /// </summary>
    public static void Background(double r, double g, double b) => Background(r, g, b, 255);

    /// <summary>
    /// Sets the backdrop color as gray and alpha.
    /// </summary>
    public static void Background(double c, double a) => Background(c, c, c, a);

    /// <summary>
    /// Sets the backdrop color as gray.
    /// </summary>
    public static void Background(double c) => Background(c, c, c);

    /// <summary>
    /// Sets the backdrop color to color name.
    /// </summary>
    public static void Background(string color) { CreateCanvasIfMissing(); _canvas.Background(color); }

    /// <summary>
    /// Sets cursor to be shown on the canvas.
    /// </summary>
    public static void Cursor(string cursor = "Arrow") { CreateCanvasIfMissing(); _canvas.Cursor(cursor); }

    /// <summary>
    /// Removes all shapes from the canvas.
    /// </summary>
    public static void Clean() { CreateCanvasIfMissing(); _canvas.Clean(); }
    #endregion

    #region 2D Shapes

    /// <summary>
    /// Sets the draw mode of the ellipse: Corner, Corners, Center, or Radius.
    /// </summary>
    public static void EllipseMode(EllipseModes mode) { CreateCanvasIfMissing(); _canvas.EllipseMode(mode); }

    /// <summary>
    /// Sets the draw mode of the ellipse: Corner, Corners, Center, or Radius.
    /// </summary>
    public static void EllipseMode(int mode) => EllipseMode((EllipseModes)mode);

    /// <summary>
    /// Draws an ellipse or circle to the canvas.
    /// </summary>
    public static CanvasElement Ellipse(double x = 0, double y = 0, double w = 10, double h = -1) { CreateCanvasIfMissing(); return _canvas.Ellipse(x, y, w, h); }

    /// <summary>
    /// Draws a circle to the canvas
    /// </summary>
    public static CanvasElement Circle(double x = 0, double y = 0, double r = 10) => Ellipse(x, y, r, r);

    /// <summary>
    /// Sets the draw mode of the rect: Corner, Corners, Center, or Radius.
    /// </summary>
    public static void RectMode(RectModes mode) { CreateCanvasIfMissing(); _canvas.RectMode(mode); }

    /// <summary>
    /// Sets the draw mode of the rect: Corner, Corners, Center, or Radius.
    /// </summary>
    public static void RectMode(int mode) => RectMode((RectModes)mode);

    /// <summary>
    /// Draws a rectangle to the canvas.
    /// </summary>
    public static CanvasElement Rect(double x = 0, double y = 0, double w = 10, double h = 20) { CreateCanvasIfMissing(); return _canvas.Rect(x, y, w, h); }

    /// <summary>
    /// Draws a square to the canvas.
    /// </summary>
    public static CanvasElement Square(double x = 0, double y = 0, double w = 10) => Rect(x, y, w, w);

    /// <summary>
    /// Draws a line to the canvas.
    /// </summary>
    public static CanvasElement Line(double x1 = 0, double y1 = 0, double x2 = 10, double y2 = 10) { CreateCanvasIfMissing(); return _canvas.Line(x1, y1, x2, y2); }

    /// <summary>
    /// Draws a triangle to the canvas.
    /// </summary>
    public static CanvasElement Triangle(double x1 = 0, double y1 = 0, double x2 = 0, double y2 = 10, double x3 = 10, double y3 = 10) { CreateCanvasIfMissing(); return _canvas.Triangle(x1, y1, x2, y2, x3, y3); }

    /// <summary>
    /// Draws a quad to the canvas.
    /// </summary>
    public static CanvasElement Quad(double x1 = 0, double y1 = 0, double x2 = 10, double y2 = 0, double x3 = 10, double y3 = 10, double x4 = 0, double y4 = 10) { CreateCanvasIfMissing(); return _canvas.Quad(x1, y1, x2, y2, x3, y3, x4, y4); }

    /// <summary>
    /// Draws a spline to the canvas.
    /// </summary>
    public static CanvasElement Spline(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4) { CreateCanvasIfMissing(); return _canvas.Spline(x1, y1, x2, y2, x3, y3, x4, y4); }

    /// <summary>
    /// Draws a polyline to the canvas.
    /// </summary>
    public static CanvasElement Polyline(double[] x, double[] y) { CreateCanvasIfMissing(); return _canvas.Polyline(x, y); }

    /// <summary>
    /// Draws image to the canvas.
    /// </summary>
    public static CanvasElement Image(string path, double x = 0, double y = 0) { CreateCanvasIfMissing(); return _canvas.Image(path, x, y); }

    /// <summary>
    /// Draws a point to the canvas.
    /// </summary>
    public static CanvasElement Point(double x = 0, double y = 0) => Circle(x, y, 1);

    /// <summary>
    /// Draws an arc to the canvas.
    /// </summary>
    public static CanvasElement Arc(double x1, double y1, double x2, double y2, double w, double h, double angleRotation = 0, bool clockwise = true) { CreateCanvasIfMissing(); return _canvas.Arc(x1, y1, x2, y2, w, h, angleRotation, clockwise); }

    /// <summary>
    /// Draws a bezier curve to the canvas.
    /// </summary>
    public static CanvasElement Bezier(double xStart, double yStart, double x1, double y1, double x2, double y2, double x3, double y3, bool isClosed = false) { CreateCanvasIfMissing(); return _canvas.Bezier(xStart, yStart, x1, y1, x2, y2, x3, y3, isClosed); }

    /// <summary>
    /// Sets the text size for next text methods.
    /// </summary>
    public static void TextSize(double textSize) { CreateCanvasIfMissing(); _canvas.TextSize(textSize); }

    /// <summary>
    /// Sets the text font for next text methods.
    /// </summary>
    public static void TextFont(string textFont) { CreateCanvasIfMissing(); _canvas.TextFont(textFont); }

    /// <summary>
    /// Sets the text color for next text methods.
    /// </summary>
    public static void TextColor(double r, double g, double b) { CreateCanvasIfMissing(); _canvas.TextColor(r, g, b); }

    /// <summary>
    /// Sets the text color for next text methods.
    /// </summary>
    public static void TextColor(double c) => TextColor(c, c, c);

    /// <summary>
    /// Sets the text color for next text methods.
    /// </summary>
    public static void TextColor(double c, double a) => TextColor(c, c, c, a);

    /// <summary>
    /// Sets the text color for next text methods.
    /// </summary>
    public static void TextColor(double r, double g, double b, double a) { CreateCanvasIfMissing(); _canvas.TextColor(r, g, b, a); }

    /// <summary>
    /// Sets the text color for next text methods.
    /// </summary>
    public static void TextColor(string color) { CreateCanvasIfMissing(); _canvas.TextColor(color); }

    /// <summary>
    /// Draws a text to the canvas.
    /// </summary>
    public static CanvasElement Text(object text, double x = 0, double y = 0, double w = double.NaN, double h = double.NaN) { CreateCanvasIfMissing(); return _canvas.Text(text, x, y, w, h); }
    #endregion
    #region Transformations

    /// <summary>
    ///  Transforms element using a 2D matrix
    /// </summary>
    public static void ApplyMatrix(double a, double b, double c, double d, double e, double f) { CreateCanvasIfMissing(); _canvas.ApplyMatrix(a, b, c, d, e, f); }

    /// <summary>
    ///  Transforms element using a 3D matrix
    /// </summary>
    public static void ApplyMatrix(double a, double b, double c, double d, double e, double f, double g, double h, double i, double j, double k, double l, double m, double n, double o, double p) { CreateCanvasIfMissing(); _canvas.ApplyMatrix(a, b, c, d, e, f, g, h, i, j, k, l, m, n, o, p); }

    /// <summary>
    ///  Transforms element using a 3D matrix
    /// </summary>
    public static void ApplyMatrix(double[] matrix) { CreateCanvasIfMissing(); _canvas.ApplyMatrix(matrix); }

    /// <summary>
    /// Resets this element's transformation matrix
    /// </summary>
    public static void ResetMatrix() { CreateCanvasIfMissing(); _canvas.ResetMatrix(); }

    /// <summary>
    /// Rotates this element along the z-axis.
    /// </summary>
    public static void Rotate(double angle) { CreateCanvasIfMissing(); _canvas.Rotate(angle); }

    /// <summary>
    /// Rotates this element along the x-axis.
    /// </summary>
    public static void RotateX(double angle) { CreateCanvasIfMissing(); _canvas.RotateX(angle); }

    /// <summary>
    /// Rotates this element along the y-axis.
    /// </summary>
    public static void RotateY(double angle) { CreateCanvasIfMissing(); _canvas.RotateY(angle); }

    /// <summary>
    /// Rotates this element along the z-axis.
    /// </summary>
    public static void RotateZ(double angle) { CreateCanvasIfMissing(); _canvas.RotateZ(angle); }

    /// <summary>
    /// Moves the element
    /// </summary>
    public static void Translate(double x, double y, double z = 0) { CreateCanvasIfMissing(); _canvas.Translate(x, y, z); }
    #endregion
    #region 3D

    /// <summary>
    /// Adds a box to the canvas.
    /// </summary>
    public static CanvasElement Box(double width = 50, double height = double.NaN, double depth = double.NaN) { CreateCanvasIfMissing(); return _canvas.Box(width, height, depth); }

    /// <summary>
    /// Adds a sphere to the canvas.
    /// </summary>
    public static CanvasElement Sphere(double radius = 50, int detailX = 24, int detailY = 16) { CreateCanvasIfMissing(); return _canvas.Sphere(radius, detailX, detailY); }

    /// <summary>
    /// Adds a cylinder to the canvas.
    /// </summary>
    public static CanvasElement Cylinder(double radius = 50, double height = double.NaN, int detailX = 24, int detailY = 1, bool bottomCap = true, bool topCap = true) { CreateCanvasIfMissing(); return _canvas.Cylinder(radius, height, detailX, detailY, bottomCap, topCap); }

    /// <summary>
    /// Adds a plane to the canvas.
    /// </summary>
    public static CanvasElement Plane(double width = 50, double height = double.NaN, int detailX = 1, int detailY = 1) { CreateCanvasIfMissing(); return _canvas.Plane(width, height, detailX, detailY); }

    /// <summary>
    /// Activates default lights with no parameters.
    /// </summary>
    public static void Lights() { CreateCanvasIfMissing(); _canvas.Lights(); }

    /// <summary>
    /// Deactivate the default lights.
    /// </summary>
    public static void NoLights() { CreateCanvasIfMissing(); _canvas.NoLights(); }

    /// <summary>
    /// Enables an ambient light.
    /// </summary>
    public static void AmbientLight(double gray) { CreateCanvasIfMissing(); _canvas.AmbientLight(gray); }

    /// <summary>
    /// Enables an ambient light.
    /// </summary>
    public static void AmbientLight(double r, double g, double b) { CreateCanvasIfMissing(); _canvas.AmbientLight(r, g, b); }

    /// <summary>
    /// Enables a directional light.
    /// </summary>
    public static void DirectionalLight(double r, double g, double b, double x, double y, double z) { CreateCanvasIfMissing(); _canvas.DirectionalLight(r, g, b, x, y, z); }

    /// <summary>
    /// Enables a point light.
    /// </summary>
    public static void PointLight(double r, double g, double b, double x, double y, double z) { CreateCanvasIfMissing(); _canvas.PointLight(r, g, b, x, y, z); }

    /// <summary>
    /// Enables a spot light
    /// </summary>
    public static void SpotLight(double r, double g, double b, double x, double y, double z, double nx, double ny, double nz, double angle = Math.PI / 3, double concentration = 100) { CreateCanvasIfMissing(); _canvas.SpotLight(r, g, b, x, y, z, nx, ny, nz, angle, concentration); }

    /// <summary>
    /// Sets the light falloff.
    /// </summary>
    public static void LightFalloff(double constant, double linear, double quadratic) { CreateCanvasIfMissing(); _canvas.LightFalloff(constant, linear, quadratic); }

    /// <summary>
    /// Builds and gets the geometry of elements created in its lambda.
    /// </summary>
    public static Geometry BuildGeometry(Action callback) { CreateCanvasIfMissing(); return _canvas.BuildGeometry(callback); }

    /// <summary>
    /// Creates a model from the given geometry.
    /// </summary>
    public static CanvasElement Model(Geometry geometry) { CreateCanvasIfMissing(); return _canvas.Model(geometry); }

    /// <summary>
    /// Frees a geometry
    /// </summary>
    public static void FreeGeometry(Geometry geometry) { CreateCanvasIfMissing(); _canvas.FreeGeometry(geometry); }

    /// <summary>
    /// Begins drawing a new shape.
    /// </summary>
    public static void BeginShape(ShapeKinds kind = ShapeKinds.Path) { CreateCanvasIfMissing(); _canvas.BeginShape(kind); }

    /// <summary>
    /// Finishes drawing a new shape.
    /// </summary>
    public static CanvasElement EndShape(ShapeModes mode = ShapeModes.Open) { CreateCanvasIfMissing(); return _canvas.EndShape(mode); }

    /// <summary>
    /// Create a vertex in the shape.
    /// </summary>
    public static void Vertex(double x, double y, double z = 0) { CreateCanvasIfMissing(); _canvas.Vertex(x, y, z); }

    /// <summary>
    /// Create a vertex in the bezier shape.
    /// </summary>
    public static void BezierVertex(double x, double y, double z = 0) { CreateCanvasIfMissing(); _canvas.BezierVertex(x, y, z); }

    /// <summary>
    /// Create a vertex in the spline shape.
    /// </summary>
    public static void SplineVertex(double x, double y, double z = 0) { CreateCanvasIfMissing(); _canvas.SplineVertex(x, y, z); }

    /// <summary>
    /// Sets normal vector of the shape.
    /// </summary>
    public static void Normal(double x, double y, double z) { CreateCanvasIfMissing(); _canvas.Normal(x, y, z); }

    /// <summary>
    /// Begins a new contour.
    /// </summary>
    public static void BeginContour() { CreateCanvasIfMissing(); _canvas.BeginContour(); }

    /// <summary>
    /// Ends the contour.
    /// </summary>
    public static void EndContour(ShapeModes mode = ShapeModes.Open) { CreateCanvasIfMissing(); _canvas.EndContour(mode); }

    /// <summary>
    /// Sets the bezier order of the shape.
    /// </summary>
    public static void BezierOrder(int order) { CreateCanvasIfMissing(); _canvas.BezierOrder(order); }

    /// <summary>
    /// Gets the bezier order of the shape.
    /// </summary>
    public static int BezierOrder() { CreateCanvasIfMissing(); return _canvas.BezierOrder(); }

    /// <summary>
    /// Sets the property of the spline such as ("ends","tightness").
    /// </summary>
    public static void SplineProperty(string property, double value) { CreateCanvasIfMissing(); _canvas.SplineProperty(property, value); }

    /// <summary>
    /// Sets the property of the spline such as ("ends","tightness").
    /// </summary>
    public static void SplineProperty(string property, SplineEnds value) { CreateCanvasIfMissing(); _canvas.SplineProperty(property, value); }

    /// <summary>
    /// Gets the property of the spline such as ("ends","tightness").
    /// </summary>
    public static object SplineProperty(string property) { CreateCanvasIfMissing(); return _canvas.SplineProperty(property); }

    /// <summary>
    /// Sets the tightness and ends of the spline shape.
    /// </summary>
    public static void SplineProperties(double? tightness = null, SplineEnds? ends = null) { CreateCanvasIfMissing(); _canvas.SplineProperties(tightness, ends); }

    /// <summary>
    /// Gets the tightness and ends of the spline shape.
    /// </summary>
    public static (double tightness, SplineEnds ends) SplineProperties() { CreateCanvasIfMissing(); return _canvas.SplineProperties(); }

    /// <summary>
    /// Sets normal material
    /// </summary>
    public static void NormalMaterial() { CreateCanvasIfMissing(); _canvas.NormalMaterial(); }

    /// <summary>
    /// Enables orbiting by using mouse button.
    /// </summary>
    public static void OrbitControl(double sensitivityX = 1, double sensitivityY = 1, double sensitivityZ = 1) { CreateCanvasIfMissing(); _canvas.OrbitControl(sensitivityX, sensitivityY, sensitivityZ); }

    /// <summary>
    /// Gets a cone to the canvas
    /// </summary>
    public static CanvasElement Cone(double radius = 50, double height = double.NaN, int detailX = 24, int detailY = 1, bool cap = true) { CreateCanvasIfMissing(); return _canvas.Cone(radius, height, detailX, detailY, cap); }

    /// <summary>
    /// Gets an ellipsoid to the canvas
    /// </summary>
    public static CanvasElement Ellipsoid(double radiusX = 50, double radiusY = double.NaN, double radiusZ = double.NaN, int detailX = 24, int detailY = 16) { CreateCanvasIfMissing(); return _canvas.Ellipsoid(radiusX, radiusY, radiusZ, detailX, detailY); }

    /// <summary>
    /// Gets a torus to the canvas.
    /// </summary>
    public static CanvasElement Torus(double radius = 50, double tubeRadius = 10, int detailX = 24, int detailY = 16) { CreateCanvasIfMissing(); return _canvas.Torus(radius, tubeRadius, detailX, detailY); }

    /// <summary>
    /// Scales this element
    /// </summary>
    public static void Scale(double s) { CreateCanvasIfMissing(); _canvas.Scale(s); }

    /// <summary>
    /// Scales this element
    /// </summary>
    public static void Scale(double x, double y, double z = 1) { CreateCanvasIfMissing(); _canvas.Scale(x, y, z); }

    /// <summary>
    /// Shears this element along the X-axis.
    /// </summary>
    public static void ShearX(double angle) { CreateCanvasIfMissing(); _canvas.ShearX(angle); }

    /// <summary>
    /// Shears this element along the Y-axis.
    /// </summary>
    public static void ShearY(double angle) { CreateCanvasIfMissing(); _canvas.ShearY(angle); }

    /// <summary>
    /// Saves the current color , current fill, and current current position to a temporary stack.
    /// </summary>
    public static void Push() { CreateCanvasIfMissing(); _canvas.Push(); }

    /// <summary>
    /// Restores your previous fill style and height/position of the canvas.
    /// </summary>
    public static void Pop() { CreateCanvasIfMissing(); _canvas.Pop(); }

    /// <summary>
    /// Prints text line to console output.
    /// </summary>
    public static void PrintLn(object text, params object[] args) { CreateCanvasIfMissing(); _canvas.PrintLn(text, args); }
    #endregion

    #endregion
}
