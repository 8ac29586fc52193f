/*
 * Exposes the Canvas operations again under lowercase names, each a one-line forward to the
 * PascalCase member in the other Canvas parts, so scripts can use processing-style calls such as
 * fill or ellipse. Integer arguments for modes and shape kinds are cast straight to the matching
 * enums. Shape calls return the CanvasElement of the forwarded member, which reads the current
 * fill, stroke and transform at call time. No state lives here.
 */
using System.Windows.Input;
using System.Windows.Media;

namespace BelleVia.Sketch;

/// <summary>
/// A python-compatible names for Canvas
/// </summary>
public partial class Canvas
{
    /// <summary>
    /// A NaN width or height leaves the window at its own size, because the constructor only
    /// assigns sizes that are not NaN.
    /// </summary>
    public static Canvas create(double w = double.NaN, double h = double.NaN,
        Action draw = null, Action keyPressed = null, Action timer = null, Action mousePressed = null)
    {
        return new Canvas(w, h, draw, keyPressed, timer, mousePressed);
    }
    /// <summary>
    /// Replaces the Draw callback, which runs on mouse move, mouse up, key down and up, and on each
    /// timer tick right after Timer.
    /// </summary>
    public void draw(Action a) => Draw = a;
    public void keyPressed(Action a) => KeyPressed = a;
    public void mousePressed(Action a) => MousePressed = a;
    /// <summary>
    /// Timer runs on every tick before Draw, dispatched to the window thread at Background
    /// priority.
    /// </summary>
    public void timer(Action a) => Timer = a;

    /// <summary>
    /// Holds the first character from TextInput; keys reported only through KeyDown, such as
    /// arrows, function keys or Ctrl combinations, set it to '\0'.
    /// </summary>
    public char key() => Key;
    public int keyCode() => (int)KeyCode;

    // The event loop: loop() / noLoop().
    public void loop() => Loop();
    /// <summary>
    /// The timer keeps ticking and counting frames; Timer and Draw stop running once one tick has
    /// run them without callbacks being blocked.
    /// </summary>
    public void noLoop() => NoLoop();

    public double frameInterval() => FrameInterval();
    /// <summary>
    /// The interval is 1000 / rate milliseconds, so 30 gives about 33.3 ms; a rate of 0 sets the
    /// interval to 0.
    /// </summary>
    public void frameRate(double frameRate) => FrameRate(frameRate);
    /// <summary>
    /// Computed back as 1000 / interval, so an interval of 0 reads as infinity.
    /// </summary>
    public double frameRate() => FrameRate();
    /// <summary>
    /// Incremented on every tick, including ticks where noLoop skips drawing.
    /// </summary>
    public double frameCount() => FrameCount();
    /// <summary>
    /// Wall-clock milliseconds since construction, refreshed only on timer ticks.
    /// </summary>
    public long millis() => Millis();

    // Ширина и высота холста.
    public double width() => Width;
    /// <summary>
    /// Reads the playground's actual size; the setters resize the window and force a layout pass.
    /// </summary>
    public double height() => Height;
    public void width(double w) => Width = w;
    public void height(double h) => Height = h;

    // Положение окна холста.
    public double x() => X;
    /// <summary>
    /// Screen position of the window, not a drawing coordinate.
    /// </summary>
    public double y() => Y;

    // mouseX, mouseY.
    public double mouseX() => MouseX;
    public double mouseY() => MouseY;

    // mousePressed, mouseButton, mouseRightPressed.
    public bool mouseIsPressed() => MouseIsPressed;
    /// <summary>
    /// Reports one button only, preferring left, then right, then middle.
    /// </summary>
    public MouseButtons mouseButton() => MouseButton;
    public bool mouseRightIsPressed() => MouseRightIsPressed;

    // keyPressed.
    public bool keyIsPressed() => KeyIsPressed;

    /// <summary>
    /// Returns the assigned action; it is invoked after the timer stops when the window closes.
    /// </summary>
    public Action closed(Action a) => Closed = a;

    // Fill.
    public void fill(double r, double g, double b, double a) => Fill(r, g, b, a);
    /// <summary>
    /// Channels are truncated to whole numbers; every fill overload ends the normal material, while
    /// noFill does not.
    /// </summary>
    public void fill(double r, double g, double b) => Fill( r, g, b);
    public void fill(double c) => Fill(c);
    public void fill(double gray,double a) => Fill(gray, a);
    /// <summary>
    /// Accepts a "#" colour string or the name of a Brushes property; an unknown name throws.
    /// </summary>
    public void fill(string color) => Fill(color);
    public void noFill() => NoFill();

    // Stroke.
    public void stroke(double r, double g, double b, double a) => Stroke(r, g, b, a);
    public void stroke(double gray,double a) => Stroke(gray, a);
    public void stroke(double r, double g, double b) => Stroke(r, g, b);
    public void stroke(double c) => Stroke(c);
    public void stroke(string color) => Stroke(color);
    public void noStroke() => NoStroke();
    public void strokeWeight(double w) => StrokeWeight(w);
    /// <summary>
    /// The cap is stored as an int and applied only by line and polyline.
    /// </summary>
    public void strokeCap(StrokeCaps strokeCap) => StrokeCap(strokeCap);


    // Background color of the canvas.
    public void background(double r, double g, double b, double a) => Background(r, g, b, a);
    /// <summary>
    /// Clears all shapes and resets fill, stroke, modes, text style and cursor before setting the
    /// colour.
    /// </summary>
    public void background(double r, double g, double b) => Background(r, g, b);
    public void background(double c) => Background(c);
    public void background(string color) => Background(color);

    // cursor.
    public void cursor( string cursor = "Arrow") => Cursor(cursor);

    // clean.
    public void clean() => Clean();

    // ellipseMode and ellipse.
    public void ellipseMode(int mode) => EllipseMode((EllipseModes)mode);
    /// <summary>
    /// A negative h means h = w; with centre mode x and y are shifted by half the size before
    /// negative sizes are clamped to 0.
    /// </summary>
    public CanvasElement ellipse(double x = 0, double y = 0, double w = 10, double h = -1) => Ellipse(x, y, w, h);

    // circle.
    public CanvasElement circle(double x = 0, double y = 0, double r = 10) => Circle(x, y, r);

    // rectMode and rect.
    public void rectMode(int mode) => RectMode((RectModes)mode);
    /// <summary>
    /// In the default centre mode rect(0, 0, 10, 20) spans x -5..5 and y -10..10.
    /// </summary>
    public CanvasElement rect(double x = 0, double y = 0, double w = 10, double h = 20) => Rect(x, y, w, h);
    public CanvasElement square(double x = 0, double y = 0, double w = 10) => Square(x, y, w);

    // line, triangle, polyline.
    public CanvasElement line(double x1 = 0, double y1 = 0, double x2 = 10, double y2 = 10) =>
        Line(x1, y1, x2, y2);
    public CanvasElement triangle(double x1 = 0, double y1 = 0, double x2 = 0, double y2 = 10, double x3 = 10, double y3 = 10) =>
        Triangle(x1, y1, x2, y2, x3, y3);
    /// <summary>
    /// Throws when the two arrays differ in length.
    /// </summary>
    public CanvasElement polyline(double[] x, double[] y) => Polyline(x, y);

    // image, point.
    public CanvasElement image(string path, double x = 0, double y = 0) => Image(path, x, y);
    /// <summary>
    /// Drawn as a circle of diameter 1.
    /// </summary>
    public CanvasElement point(double x = 0, double y = 0) => Point(x, y);

    // arc, bezier.
    public CanvasElement arc(double x1, double y1, double x2, double y2, double w, double h, double angleRotation = 0, bool clockwise = true) =>
        Arc(x1, y1, x2, y2, w, h, angleRotation, clockwise);
    /// <summary>
    /// isClosed appends a close command to the path.
    /// </summary>
    public CanvasElement bezier(double xStart, double yStart, double x1, double y1, double x2, double y2, double x3, double y3, bool isClosed = false) =>
        Bezier(xStart, yStart, x1, y1, x2, y2, x3, y3, isClosed);

    // textSize, textFont, textColor, text.
    public void textSize(double textSize) => TextSize(textSize);
    public void textFont( string textFont) => TextFont(textFont);
    public void textColor(double r, double g, double b) => TextColor(r, g, b);
    public void textColor(double c) => TextColor(c);
    public void textColor(double r, double g, double b, double a) => TextColor(r, g, b, a);
    public void textColor(string color) => TextColor(color);
    /// <summary>
    /// A NaN or non-positive w or h leaves that size unset; the text wraps at the block width.
    /// </summary>
    public CanvasElement text(object text, double x = 0, double y = 0, double w = double.NaN, double h = double.NaN) =>
        Text(text, x, y, w, h);


    // quad, spline.
    public CanvasElement quad(double x1 = 0, double y1 = 0, double x2 = 10, double y2 = 0, double x3 = 10, double y3 = 10, double x4 = 0, double y4 = 10) =>
        Quad(x1, y1, x2, y2, x3, y3, x4, y4);
    /// <summary>
    /// With SplineEnds.Include the first and last points are doubled so the curve passes through
    /// them.
    /// </summary>
    public CanvasElement spline(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4) => Spline(x1, y1, x2, y2, x3, y3, x4, y4);



    // Mode (2D/3D).
    public void canvasMode(int mode) => CanvasMode((CanvasModes)mode);

    // 2 args: grayscale + alpha.
    public void background(double gray, double alpha) => Background(gray, gray, gray, alpha);

    // rotate, rotateX/Y/Z, translate, scale, shearX, shearY.
    public void rotate(double radians) => Rotate(radians);
    public void rotateX(double radians) => RotateX(radians);
    public void rotateY(double radians) => RotateY(radians);
    public void rotateZ(double radians) => RotateZ(radians);
    /// <summary>
    /// z defaults to 0, so 2D calls only move in the plane.
    /// </summary>
    public void translate(double x, double y, double z = 0) => Translate(x, y, z);
    public void scale(double s) => Scale(s);
    /// <summary>
    /// scale(s) scales z too; this overload leaves z at 1 unless given.
    /// </summary>
    public void scale(double x, double y, double z = 1) => Scale(x, y, z);
    /// <summary>
    /// The shear factor is tan(angle), so π/4 shears by 1.
    /// </summary>
    public void shearX(double angle) => ShearX(angle);
    public void shearY(double angle) => ShearY(angle);

    // applyMatrix, resetMatrix.
    public void applyMatrix(double a, double b, double c, double d, double e, double f) =>
        ApplyMatrix(a, b, c, d, e, f);
    /// <summary>
    /// Six values are a 2D affine matrix; for sixteen the entries at positions 3, 7, 11 and 15 are
    /// not used; any other length throws.
    /// </summary>
    public void applyMatrix(double[] matrix) => ApplyMatrix(matrix);
    /// <summary>
    /// In 3D mode the reset matrix puts the origin at the canvas centre; Callback resets it before
    /// every callback.
    /// </summary>
    public void resetMatrix() => ResetMatrix();

    // push, pop.
    public void push() => Push();
    /// <summary>
    /// With an empty stack this does nothing.
    /// </summary>
    public void pop() => Pop();

    // box, plane, sphere, ellipsoid, cylinder, cone, torus — 3D geometry.
    public CanvasElement box(double width = 50, double height = double.NaN, double depth = double.NaN) =>
        Box(width, height, depth);
    /// <summary>
    /// Edges are drawn only when both details are at most 1.
    /// </summary>
    public CanvasElement plane(double width = 50, double height = double.NaN, int detailX = 1, int detailY = 1) =>
        Plane(width, height, detailX, detailY);
    /// <summary>
    /// detailX is raised to at least 3 and detailY to at least 2.
    /// </summary>
    public CanvasElement sphere(double radius = 50, int detailX = 24, int detailY = 16) =>
        Sphere(radius, detailX, detailY);
    public CanvasElement ellipsoid(double radiusX = 50, double radiusY = double.NaN, double radiusZ = double.NaN, int detailX = 24, int detailY = 16) =>
        Ellipsoid(radiusX, radiusY, radiusZ, detailX, detailY);
    /// <summary>
    /// height defaults to the radius; the mesh counts as closed only when both ends are capped or
    /// have zero radius.
    /// </summary>
    public CanvasElement cylinder(double radius = 50, double height = double.NaN, int detailX = 24, int detailY = 1, bool bottomCap = true, bool topCap = true) =>
        Cylinder(radius, height, detailX, detailY, bottomCap, topCap);
    public CanvasElement cone(double radius = 50, double height = double.NaN, int detailX = 24, int detailY = 1, bool cap = true) =>
        Cone(radius, height, detailX, detailY, cap);
    /// <summary>
    /// A zero radius or tube radius draws an empty mesh.
    /// </summary>
    public CanvasElement torus(double radius = 50, double tubeRadius = 10, int detailX = 24, int detailY = 16) =>
        Torus(radius, tubeRadius, detailX, detailY);

    // orbitControl — mouse orbit around the scene.
    public void orbitControl(double sensitivityX = 1, double sensitivityY = 1, double sensitivityZ = 1) =>
        OrbitControl(sensitivityX, sensitivityY, sensitivityZ);

    // Lights.
    public void lights() => Lights();
    /// <summary>
    /// Also resets the falloff to (1, 0, 0); Callback clears lights before each callback, so lights
    /// must be set inside every draw.
    /// </summary>
    public void noLights() => NoLights();
    /// <summary>
    /// Colour channels are stored divided by 255.
    /// </summary>
    public void ambientLight(double gray) => AmbientLight(gray);
    public void ambientLight(double r, double g, double b) => AmbientLight(r, g, b);
    public void directionalLight(double r, double g, double b, double x, double y, double z) =>
        DirectionalLight(r, g, b, x, y, z);
    /// <summary>
    /// At most five point lights are kept; further calls are ignored.
    /// </summary>
    public void pointLight(double r, double g, double b, double x, double y, double z) =>
        PointLight(r, g, b, x, y, z);
    /// <summary>
    /// At most four spot lights are kept; a zero direction is ignored and concentration is raised
    /// to at least 1.
    /// </summary>
    public void spotLight(double r, double g, double b, double x, double y, double z, double nx, double ny, double nz,
        double angle = Math.PI / 3, double concentration = 100) =>
        SpotLight(r, g, b, x, y, z, nx, ny, nz, angle, concentration);
    /// <summary>
    /// Negative terms become 0; if all are 0 the constant becomes 1.
    /// </summary>
    public void lightFalloff(double constant, double linear, double quadratic) =>
        LightFalloff(constant, linear, quadratic);
    /// <summary>
    /// Sets a white fill and no stroke; the next fill call turns it off.
    /// </summary>
    public void normalMaterial() => NormalMaterial();

    // buildGeometry / model.
    public Geometry buildGeometry(Action callback) => BuildGeometry(callback);
    /// <summary>
    /// Inside buildGeometry the model is added to the geometry being built instead of drawn.
    /// </summary>
    public CanvasElement model(Geometry geometry) => Model(geometry);
    /// <summary>
    /// Only checks for null.
    /// </summary>
    public void freeGeometry(Geometry geometry) => FreeGeometry(geometry);

    // beginShape/endShape/vertex/normal and shape contours.
    public void beginShape(int kind = 0) => BeginShape((ShapeKinds)kind);
    public CanvasElement endShape(int mode = 0) => EndShape((ShapeModes)mode);
    /// <summary>
    /// Throws outside beginShape; in 2D mode z is dropped at endShape.
    /// </summary>
    public void vertex(double x, double y, double z = 0) => Vertex(x, y, z);
    /// <summary>
    /// Only allowed in Path shapes; each curve takes bezierOrder points after its start point.
    /// </summary>
    public void bezierVertex(double x, double y, double z = 0) => BezierVertex(x, y, z);
    public void splineVertex(double x, double y, double z = 0) => SplineVertex(x, y, z);
    public void normal(double x, double y, double z) => Normal(x, y, z);
    public void beginContour() => BeginContour();
    public void endContour(int mode = 0) => EndContour((ShapeModes)mode);

    // Spline/bezier style for open shapes.
    public void bezierOrder(int order) => BezierOrder(order);
    public int bezierOrder() => BezierOrder();
    /// <summary>
    /// The property name is compared case-insensitively; a number only sets "tightness" and
    /// SplineEnds only sets "ends".
    /// </summary>
    public void splineProperty(string property, double value) => SplineProperty(property, value);
    public void splineProperty(string property, SplineEnds value) => SplineProperty(property, value);
    /// <summary>
    /// Returns a boxed double or SplineEnds; any other name throws.
    /// </summary>
    public object splineProperty(string property) => SplineProperty(property);

    /// <summary>
    /// Выводит строку в консоль окна с автоподстановкой аргументов вместо {}.
    /// </summary>
    public void println(object text, params object[] args) => PrintLn(text, args);
}
