namespace BelleVia.Sketch;

/// <summary>
/// The mouse button held right now (the first of left, right, middle).
/// </summary>
public enum MouseButtons { None, Left, Right, Middle }

/// <summary>
/// How the coordinates of Ellipse are read: Corner (x, y = top-left), Corners, Center, Radius.
/// </summary>
public enum EllipseModes { Corner, Corners, Center, Radius }

/// <summary>
/// How the coordinates of Rect are read: Corner (x, y = top-left), Corners, Center, Radius.
/// </summary>
public enum RectModes { Corner, Corners, Center, Radius }

/// <summary>
/// Mode2D keeps the origin top-left; Mode3D centres it and enables lights and meshes.
/// </summary>
public enum CanvasModes { Mode2D, Mode3D }

/// <summary>
/// Line ends; the values are those of WPF's PenLineCap.
/// </summary>
public enum StrokeCaps { Flat = 0, Square = 1, Round = 2, Triangle = 3 }

/// <summary>
/// The kind of shape BeginShape builds: a path, or one face per group of vertices.
/// </summary>
public enum ShapeKinds { Path = 0, Points, Lines, Triangles, TriangleFan, TriangleStrip, Quads, QuadStrip }

/// <summary>
/// Whether EndShape and EndContour close the outline.
/// </summary>
public enum ShapeModes { Open = 0, Close }

/// <summary>
/// Whether a spline passes through its first and last points (Include) or uses them only as
/// tangent controls (Exclude).
/// </summary>
public enum SplineEnds { Include, Exclude }

/// <summary>
/// The kind of an element on the playground.
/// </summary>
public enum ElemKinds { Ellipse = 1, Rect, Line, Polygon, Polyline, Path, Text, Image, Model = 9 }
