using System.Windows.Media;
using BelleVia.Sketch;

namespace BelleVia.Sketch;

/*
 * Shape construction: BeginShape collects the vertices of the current shape,
 * EndShape turns them into a single element. An open path shape is a chain of
 * primitives per contour (vertex() lines, bezierVertex()/splineVertex() curves);
 * the first contour is the outline, the others are its holes. The other shape kinds
 * (points, lines, triangles, quads...) emit one face per group of vertices.
 */
public partial class Canvas
{
    /// <summary>
    /// Holds at least one contour between BeginShape and EndShape. The first is the outline, the
    /// later ones are holes.
    /// </summary>
    readonly List<ShapeContour> _contours = new();
    /// <summary>
    /// Non-null exactly while a shape is being built; every vertex, normal and contour call checks
    /// it.
    /// </summary>
    ShapeKinds? _shapeKind;
    bool _inContour;
    (double X, double Y, double Z)? _currentNormal;
    /// <summary>
    /// These three are saved by Push and restored by Pop.
    /// </summary>
    int _bezierOrder = 3;
    double _splineTightness;
    SplineEnds _splineEnds = SplineEnds.Include;

    // The geometry being built by BuildGeometry, or null.
    Geometry _building;

    // A shape vertex with the normal and colours active when it was added.
    readonly record struct ShapeVertex(double X, double Y, double Z, (double X, double Y, double Z)? Normal, Brush Fill, Brush Stroke);

    /// <summary>
    /// A run of vertices of one kind. Order, tightness and ends are captured when the run starts,
    /// so later changes affect only the next run.
    /// </summary>
    sealed class ShapePrimitive
    {
        public PrimitiveType Type;
        public int Order;
        public double Tightness;
        public SplineEnds Ends;
        /// <summary>
        /// Set only for a spline that directly follows the anchor of a closed contour; it wraps the
        /// spline round to its start.
        /// </summary>
        public bool Join;
        public readonly List<ShapeVertex> Vertices = new();
    }

    sealed class ShapeContour
    {
        public bool Closed;
        /// <summary>
        /// Non-path kinds use Vertices and the path kind uses Primitives. A contour is empty when
        /// both are.
        /// </summary>
        public bool IsEmpty => Primitives.Count == 0 && Vertices.Count == 0;
        public readonly List<ShapePrimitive> Primitives = new();
        public readonly List<ShapeVertex> Vertices = new();
    }

    /// <summary>
    /// Starts building a custom shape. Vertices are added with <see cref="Vertex"/> and the
    /// shape is finished with <see cref="EndShape"/>. Without argument it builds an open
    /// path; pass a shape kind (e.g. <c>ShapeKinds.Triangles</c>) to use one of the other modes.
    /// </summary>
    public void BeginShape(ShapeKinds kind = ShapeKinds.Path)
    {
        if (_shapeKind.HasValue)
            throw new InvalidOperationException("BeginShape() was called twice. Call EndShape() first.");

        _shapeKind = kind;
        _contours.Clear();
        _contours.Add(new ShapeContour());
        _inContour = false;
        // The normal does not carry over from a previous shape.
        _currentNormal = null;
    }

    // Primitive kinds of an open shape path.
    enum PrimitiveType { Anchor, Line, Bezier, Spline }

    /// <summary>
    /// Adds a vertex to the shape being built.
    /// </summary>
    public void Vertex(double x, double y, double z = 0) =>
        AddShapeVertex(PrimitiveType.Line, x, y, z, nameof(Vertex));

    /// <summary>
    /// Adds a Bézier control point to the current open shape path.
    /// </summary>
    public void BezierVertex(double x, double y, double z = 0) =>
        AddShapeVertex(PrimitiveType.Bezier, x, y, z, nameof(BezierVertex));

    /// <summary>
    /// Adds a Catmull–Rom spline vertex to the current open shape path.
    /// </summary>
    public void SplineVertex(double x, double y, double z = 0) =>
        AddShapeVertex(PrimitiveType.Spline, x, y, z, nameof(SplineVertex));

    // Curves only work in open shape paths; the other kinds take plain vertices.
    void AddShapeVertex(PrimitiveType type, double x, double y, double z, string name)
    {
        if (!_shapeKind.HasValue)
            throw new InvalidOperationException(name + "() must be called between BeginShape() and EndShape().");

        // Normal, fill and stroke are captured per vertex, so calling Fill between vertices gives
        // per-vertex colours.
        var stamped = new ShapeVertex(x, y, z, _currentNormal, _fill, _stroke);
        var contour = _contours[^1];

        if (_shapeKind != ShapeKinds.Path)
        {
            if (type != PrimitiveType.Line)
                throw new InvalidOperationException(name + "() only works with BeginShape() or BeginShape(ShapeKinds.Path).");
            contour.Vertices.Add(stamped);
            return;
        }

        // A vertex continues the current primitive only if it is of the same
        // kind (and, for a bezier, still has room for more control points);
        // otherwise a fresh primitive starts.
        var primitives = contour.Primitives;
        var last = primitives.Count > 0 ? primitives[^1] : null;

        // Example at BezierOrder 3: Vertex followed by six BezierVertex calls gives an anchor plus
        // two Bézier runs of three points each. Consecutive spline vertices form one run of any
        // length.
        if (last == null)
            type = PrimitiveType.Anchor;     // the first vertex of the contour begins it
        else if (last.Type == type &&
                 (type != PrimitiveType.Bezier || last.Vertices.Count < last.Order))
        {
            last.Vertices.Add(stamped);
            return;
        }

        var prim = new ShapePrimitive { Type = type, Order = _bezierOrder, Tightness = _splineTightness, Ends = _splineEnds };
        prim.Vertices.Add(stamped);
        primitives.Add(prim);
    }

    /// <summary>
    /// Sets the normal used for the per-vertex normal of subsequently added vertices.
    /// Only meaningful when the shape is being built in <see cref="CanvasModes.Mode3D"/>.
    /// </summary>
    public void Normal(double x, double y, double z)
    {
        if (!_shapeKind.HasValue)
            throw new InvalidOperationException("Normal() must be called between BeginShape() and EndShape().");

        _currentNormal = (x, y, z);
    }

    /// <summary>
    /// Starts a new contour inside a multi-contour shape. Pair with EndContour.
    /// </summary>
    public void BeginContour()
    {
        if (!_shapeKind.HasValue)
            throw new InvalidOperationException("BeginContour() must be called between BeginShape() and EndShape().");

        if (_inContour) throw new InvalidOperationException("BeginContour() was called twice. Call EndContour() first.");

        // An empty contour is dropped first, so BeginContour straight after BeginShape makes that
        // contour the outline, not a hole.
        if (_contours[^1].IsEmpty) _contours.RemoveAt(_contours.Count - 1);
        _contours.Add(new ShapeContour());
        _inContour = true;
    }

    /// <summary>
    /// Ends a contour started with BeginContour.
    /// </summary>
    public void EndContour(ShapeModes mode = ShapeModes.Open)
    {
        if (!_inContour) throw new InvalidOperationException("EndContour() must follow BeginContour().");
        _inContour = false;

        // Only ShapeModes.Close closes the contour; the default leaves it open.
        if (mode == ShapeModes.Close) CloseContour(_contours[^1]);
    }

    // Closing a contour of an open shape path. A spline that directly follows the
    // anchor is joined round to its start.
    void CloseContour(ShapeContour contour)
    {
        if (_shapeKind != ShapeKinds.Path) return;

        contour.Closed = true;
        if (contour.Primitives.Count == 2 && contour.Primitives[1].Type == PrimitiveType.Spline)
            contour.Primitives[1].Join = true;
    }

    /// <summary>
    /// Finishes building the current shape, producing a single canvas element.
    ///
    /// The shape can be open or closed (ShapeModes.Open/Close). Custom shape kinds (Points,
    /// Lines, Triangles, TriangleFan/Strip, Quads, QuadStrip) emit one face per vertex group.
    /// </summary>
    public CanvasElement EndShape(ShapeModes mode = ShapeModes.Open)
    {
        if (!_shapeKind.HasValue) throw new InvalidOperationException("EndShape() must follow BeginShape().");
        var kind = _shapeKind.Value;
        // Only the first contour, the outline, is closed here; holes are closed through
        // EndContour.
        if (mode == ShapeModes.Close) CloseContour(_contours[0]);
        // Cleared before the build, so a failure below, such as an unfinished Bézier, still allows
        // a new BeginShape.
        _shapeKind = null;
        _inContour = false;

        var vertices = new List<(double X, double Y, double Z)>();
        var styles = new List<(Brush Fill, Brush Stroke)>();
        var faces = new List<MeshFace>();
        bool is3D = _canvasMode == CanvasModes.Mode3D;

        // Appends the vertices with their colours; returns the index of the first one.
        int AddVerts(IEnumerable<ShapeVertex> vs)
        {
            int start = vertices.Count;
            foreach (var v in vs)
            {
                // In 2D the z coordinate is dropped.
                vertices.Add((v.X, v.Y, is3D ? v.Z : 0));
                styles.Add((v.Fill, v.Stroke));
            }
            return start;
        }

        // The average of the given normals (3D only).
        (double X, double Y, double Z)? FaceNormal(IEnumerable<ShapeVertex> vs)
        {
            // The average of the normals given, not normalised. Null in 2D or when no vertex has
            // one.
            var ns = vs.Where(v => v.Normal.HasValue).Select(v => v.Normal.Value).ToList();
            return is3D && ns.Count > 0
                ? ((double X, double Y, double Z)?)(ns.Average(n => n.X), ns.Average(n => n.Y), ns.Average(n => n.Z))
                : null;
        }

        void AddMesh(IReadOnlyList<ShapeVertex> vs, bool open = false, bool filled = true)
        {
            int start = AddVerts(vs);
            // These faces are not cullable. An unfilled face gets a transparent fill so only its
            // stroke shows.
            faces.Add(new MeshFace(Enumerable.Range(start, vs.Count).ToArray(), false, filled ? null : Brushes.Transparent,
                null, double.NaN, open, null, FaceNormal(vs), true));
        }

        if (kind == ShapeKinds.Path)
        {
            // Tessellate each contour into one outline; the first non-empty
            // contour is the profile, the rest its holes.
            var outlines = _contours.Where(c => !c.IsEmpty).Select(c => (verts: Tessellate(c), c.Closed)).Where(r => r.verts.Count > 0).ToList();
            if (outlines.Count > 0)
            {
                var all = outlines.SelectMany(r => r.verts).ToList();

                var (vs0, closed0) = outlines[0];
                int start0 = AddVerts(vs0);
                var holes = new List<(int[], bool)>();
                foreach (var (vs, closed) in outlines.Skip(1))
                {
                    int s = AddVerts(vs);
                    // A hole has its own open flag: it is open when its contour wasn't closed.
                    holes.Add((Enumerable.Range(s, vs.Count).ToArray(), !closed));
                }

                // The path face is never cullable and is two-sided, so it is lit on whichever side
                // faces the camera. Its explicit normal, if any, averages the normals given on all
                // its vertices.
                faces.Add(new MeshFace(
                    Enumerable.Range(start0, vs0.Count).ToArray(), false, null, null, double.NaN,
                    !closed0, holes.Count > 0 ? holes : null, FaceNormal(all), true));
            }
        }
        else
        {
            // Custom shape kinds: each group of vertices is a face of its own.
            foreach (var contour in _contours)
            {
                var cv = contour.Vertices;
                switch (kind)
                {
                    case ShapeKinds.Points:
                        foreach (var v in cv) AddMesh(new[] { v }, false, filled: false);
                        break;
                    case ShapeKinds.Lines:
                        // An odd vertex left at the end is ignored, as are leftover vertices of
                        // incomplete triangles and quads below.
                        for (int i = 0; i + 1 < cv.Count; i += 2) AddMesh(new[] { cv[i], cv[i + 1] }, open: true, filled: false);
                        break;
                    case ShapeKinds.Triangles:
                        for (int i = 0; i + 2 < cv.Count; i += 3) AddMesh(new[] { cv[i], cv[i + 1], cv[i + 2] }, open: false);
                        break;
                    case ShapeKinds.TriangleFan:
                        // Every triangle shares cv[0]: five vertices give (0,1,2), (0,2,3) and
                        // (0,3,4).
                        for (int i = 1; i + 1 < cv.Count; i++) AddMesh(new[] { cv[0], cv[i], cv[i + 1] });
                        break;
                    case ShapeKinds.TriangleStrip:
                        // Consecutive triples overlap by two: five vertices give (0,1,2), (1,2,3)
                        // and (2,3,4).
                        for (int i = 0; i + 2 < cv.Count; i++) AddMesh(new[] { cv[i], cv[i + 1], cv[i + 2] });
                        break;
                    case ShapeKinds.Quads:
                        for (int i = 0; i + 3 < cv.Count; i += 4) AddMesh(new[] { cv[i], cv[i + 1], cv[i + 2], cv[i + 3] });
                        break;
                    // Example with six vertices: quads (0,1,3,2) and (2,3,5,4).
                    case ShapeKinds.QuadStrip:
                        // Adjacent quads share two vertices, wound consistently.
                        for (int i = 0; i + 3 < cv.Count; i += 2) AddMesh(new[] { cv[i], cv[i + 1], cv[i + 3], cv[i + 2] });
                        break;
                }
            }
        }

        _contours.Clear();

        // In 3D a face keeps a single fill/stroke when its vertices agree (or it has holes),
        // dropped when it equals the current one; otherwise it keeps the per-vertex colours.
        if (is3D)
            for (int fi = 0; fi < faces.Count; fi++)
            {
                var f = faces[fi];
                var fills = f.Indices.Select(i => styles[i].Fill).ToArray();
                var strokes = f.Indices.Select(i => styles[i].Stroke).ToArray();
                bool oneFill = fills.All(b => SameBrush(b, fills[0])), oneStroke = strokes.All(b => SameBrush(b, strokes[0]));

                // Faces whose fill is already set (points, lines) keep it.
                if (f.Fill == null)
                {
                    // A single fill equal to the current fill becomes null, so RenderMesh falls
                    // back to _fill. With holes the first outer vertex's fill covers the whole
                    // face, because the per-vertex form carries no holes.
                    if (oneFill || f.Holes != null) f = f with { Fill = SameBrush(fills[0], _fill) ? null : fills[0] };
                    else f = f with { VertexFills = fills };
                }

                if (oneStroke || f.Holes != null) f = f with { Stroke = SameBrush(strokes[0], _stroke) ? null : strokes[0] };
                else f = f with { VertexStrokes = strokes };

                faces[fi] = f;
            }

        var mverts = vertices.ToArray();
        if (_building != null)
        {
            // Null styles are resolved to the current ones now, because the geometry is drawn
            // later under other state.
            _building.AddMesh(_matrix, mverts, faces.Select(f => f with
            {
                Fill = f.Fill ?? _fill, Stroke = f.Stroke ?? _stroke,
                Weight = double.IsNaN(f.Weight) ? _strokeWeight : f.Weight
            }), null, null, double.NaN);
            // The returned element has no points; the shape is stored in the geometry.
            return new CanvasElement(NewShape(ElemKinds.Model, 0, 0, System.Windows.Media.Matrix.Identity));
        }

        if (is3D) return new CanvasElement(RenderMesh(mverts, faces, convex: false, flat: kind == ShapeKinds.Path));

        var elem = NewShape(ElemKinds.Model, 0, 0, _matrix.To2D());
        // In 2D the vertices go in unprojected and the element carries the 2D matrix. Per-vertex
        // colours are not used.
        elem.Points = MeshPoints(true, faces.Select(f => new DrawnFace(f, MeshArgb(f.Fill))), (i, list) => { list.Add(mverts[i].X); list.Add(mverts[i].Y); });
        return new CanvasElement(elem);
    }

    /// <summary>
    /// Brushes other than solid colours are equal only by reference.
    /// </summary>
    static bool SameBrush(Brush a, Brush b) => ReferenceEquals(a, b) || (a is SolidColorBrush ca && b is SolidColorBrush cb && ca.Color == cb.Color);

    // Blends two solid colours by t; other brushes switch from a to b at the end.
    static Brush LerpBrush(Brush a, Brush b, double t)
    {
        // Math.Round rounds halves to even: mixing 0 and 255 at t = 0.5 gives 128.
        byte Mix(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);

        if (!SameBrush(a, b) && a is SolidColorBrush ca && b is SolidColorBrush cb)
            return new SolidColorBrush(Color.FromArgb(
                Mix(ca.Color.A, cb.Color.A), Mix(ca.Color.R, cb.Color.R),
                Mix(ca.Color.G, cb.Color.G), Mix(ca.Color.B, cb.Color.B)));

        // Equal brushes are returned unchanged, without allocating.
        return t < 1 ? a : b;
    }

    // A point on the segment a→b; it carries b's normal and colours.
    static ShapeVertex Lerp(ShapeVertex a, ShapeVertex b, double t) =>
        new ShapeVertex(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t, b.Normal, b.Fill, b.Stroke);

    // A curve point takes the end's normal and colours blended from start to end.
    static ShapeVertex Blend(ShapeVertex p, ShapeVertex start, ShapeVertex end, double t) =>
        p with { Normal = end.Normal, Fill = LerpBrush(start.Fill, end.Fill, t), Stroke = LerpBrush(start.Stroke, end.Stroke, t) };

    // Flattens the primitive chain of a contour into a polyline.
    List<ShapeVertex> Tessellate(ShapeContour contour)
    {
        var points = new List<ShapeVertex>();

        void AddPoint(ShapeVertex v)
        {
            // Consecutive equal vertices (same position, normal and brush instances) are stored
            // once. The shared end of one primitive and start of the next therefore appears once.
            if (points.Count == 0 || points[^1] != v) points.Add(v);
        }

        // About one segment per 3 pixels of the transformed control polygon.
        int Segments(IReadOnlyList<ShapeVertex> control)
        {
            double length = 0;
            for (int i = 1; i < control.Count; i++)
            {
                var a = _matrix.Apply(control[i - 1].X, control[i - 1].Y, control[i - 1].Z);
                var b = _matrix.Apply(control[i].X, control[i].Y, control[i].Z);
                length += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));
            }
            // Example: a control polygon 90 px long gives 30 segments. Tiny curves still get 4 and
            // long ones at most 200. The length uses the current matrix, which is the identity
            // inside BuildGeometry.
            return Math.Clamp((int)Math.Ceiling(length / 3), 4, 200);
        }

        void Cubic(ShapeVertex p0, ShapeVertex p1, ShapeVertex p2, ShapeVertex p3)
        {
            AddPoint(p0);
            int count = Segments(new[] { p0, p1, p2, p3 });
            for (int i = 1; i <= count; i++)
            {
                double t = (double)i / count;
                var a = Lerp(p0, p1, t);
                var b = Lerp(p1, p2, t);
                var c = Lerp(p2, p3, t);
                var d = Lerp(a, b, t);
                var e = Lerp(b, c, t);
                // The last point is p3 itself, not the computed one, so rounding can't keep it
                // from matching the next primitive's start in AddPoint.
                AddPoint(i == count ? p3 : Blend(Lerp(d, e, t), p0, p3, t));
            }
        }

        void Quadratic(ShapeVertex p0, ShapeVertex p1, ShapeVertex p2)
        {
            AddPoint(p0);
            int count = Segments(new[] { p0, p1, p2 });
            for (int i = 1; i <= count; i++)
            {
                double t = (double)i / count;
                AddPoint(i == count ? p2 : Blend(Lerp(Lerp(p0, p1, t), Lerp(p1, p2, t), t), p0, p2, t));
            }
        }

        var primitives = contour.Primitives;
        for (int pi = 0; pi < primitives.Count; pi++)
        {
            var prim = primitives[pi];
            // A primitive starts where the previous one ended; the anchor starts from its own
            // vertex.
            var start = points.Count > 0 ? points[^1] : prim.Vertices[0];

            switch (prim.Type)
            {
                case PrimitiveType.Anchor:
                case PrimitiveType.Line:
                    foreach (var v in prim.Vertices) AddPoint(v);
                    break;

                case PrimitiveType.Bezier:
                    // An unfinished Bézier run is only detected here, at EndShape.
                    if (prim.Vertices.Count < prim.Order)
                        throw new InvalidOperationException($"BezierVertex() needs {prim.Order} points per curve after the start point (BezierOrder({prim.Order})).");
                    // Order 2 is quadratic and uses only the first two control points.
                    if (prim.Order == 3) Cubic(start, prim.Vertices[0], prim.Vertices[1], prim.Vertices[2]);
                    else Quadratic(start, prim.Vertices[0], prim.Vertices[1]);
                    break;

                case PrimitiveType.Spline:
                    var sv = prim.Vertices;
                    var chain = new List<ShapeVertex>();
                    // After a line or a curve the start is doubled, so the spline begins exactly
                    // there. Directly after the anchor (pi == 1) only Include doubles it.
                    if (pi > 1) chain.Add(start);
                    chain.Add(start);
                    chain.AddRange(sv);
                    // Without Include or Join the curve starts at the first spline vertex. An
                    // anchor that is so far the only point then serves only as a tangent control
                    // and is removed from the output.
                    if (prim.Join)
                    {
                        // Join wraps around. For anchor s and vertices a, b, c the chain is c, s,
                        // a, b, c, s, a, giving the segments s→a→b→c→s.
                        chain.Insert(0, sv[^1]);
                        chain.Add(start);
                        chain.Add(sv[0]);
                    }
                    else if (prim.Ends == SplineEnds.Include)
                    {
                        chain.Insert(0, start);
                        chain.Add(sv[^1]);
                    }
                    else if (pi == 1 && points.Count == 1 && chain.Count >= 4) points.Clear();

                    // Catmull–Rom segments as cubic Béziers; tightness 0 gives the 1/6 tangents.
                    double k = (1 - prim.Tightness) / 6;
                    for (int j = 0; j + 3 < chain.Count; j++)
                    {
                        var q0 = chain[j];
                        var q1 = chain[j + 1];
                        var q2 = chain[j + 2];
                        var q3 = chain[j + 3];
                        var c1 = new ShapeVertex(q1.X + (q2.X - q0.X) * k, q1.Y + (q2.Y - q0.Y) * k, q1.Z + (q2.Z - q0.Z) * k, q1.Normal, q1.Fill, q1.Stroke);
                        var c2 = new ShapeVertex(q2.X + (q1.X - q3.X) * k, q2.Y + (q1.Y - q3.Y) * k, q2.Z + (q1.Z - q3.Z) * k, q2.Normal, q2.Fill, q2.Stroke);
                        Cubic(q1, c1, c2, q2);
                    }

                    // The wrap ends on the start point, which would repeat the first point of the
                    // closed outline.
                    if (prim.Join && points.Count > 1 && points[^1] == points[0]) points.RemoveAt(points.Count - 1);
                    break;
            }
        }

        return points;
    }

    /// <summary>
    /// Sets the order of the Bézier curves built by BezierVertex: 2 (quadratic) or 3 (cubic).
    /// </summary>
    public void BezierOrder(int order)
    {
        if (order != 2 && order != 3) throw new ArgumentOutOfRangeException(nameof(order), "The bezier order must be 2 or 3.");
        _bezierOrder = order;
    }

    /// <summary>
    /// The current Bézier order.
    /// </summary>
    public int BezierOrder() => _bezierOrder;

    /// <summary>
    /// Sets the spline "tightness".
    /// </summary>
    public void SplineProperty(string property, double value)
    {
        // The property name is compared case-insensitively.
        if (!string.Equals(property, "tightness", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Unknown spline property '" + property + "' for a number. Use \"tightness\".", nameof(property));
        _splineTightness = value;
    }

    /// <summary>
    /// Sets the spline "ends".
    /// </summary>
    public void SplineProperty(string property, SplineEnds value)
    {
        if (!string.Equals(property, "ends", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Unknown spline property '" + property + "' for SplineEnds. Use \"ends\".", nameof(property));
        _splineEnds = value;
    }

    /// <summary>
    /// Reads the spline "tightness" or "ends".
    /// </summary>
    public object SplineProperty(string property)
    {
        // A null name falls to the default branch and throws.
        switch (property?.ToLowerInvariant())
        {
            case "tightness":
                return _splineTightness;
            case "ends":
                return _splineEnds;
            default:
                throw new ArgumentException("Unknown spline property '" + property + "'. Use \"tightness\" or \"ends\".", nameof(property));
        }
    }

    /// <summary>
    /// Sets the given spline properties.
    /// </summary>
    public void SplineProperties(double? tightness = null, SplineEnds? ends = null)
    {
        if (tightness.HasValue) _splineTightness = tightness.Value;
        if (ends.HasValue) _splineEnds = ends.Value;
    }

    /// <summary>
    /// The current spline tightness and ends.
    /// </summary>
    public (double, SplineEnds) SplineProperties() => (_splineTightness, _splineEnds);

    /// <summary>
    /// Builds a <see cref="Geometry"/> out of the shapes drawn in <paramref name="callback"/>.
    /// Nesting isn't allowed.
    /// </summary>
    public Geometry BuildGeometry(Action callback)
    {

        // The checks come before any state changes, so a rejected call leaves the canvas as it
        // was.
        Require3D(nameof(BuildGeometry));
        if (callback is null) throw new ArgumentNullException(nameof(callback));

        if (_building != null)
            throw new InvalidOperationException("BuildGeometry() cannot be nested.");

        var geometry = new Geometry();

        // The shapes are recorded in their own space: the current transform is
        // set aside while the callback runs.
        var savedMatrix = _matrix;

        _building = geometry;
        // Shapes are recorded relative to the identity. The matrix current when Model draws the
        // geometry places it.
        _matrix = BelleVia.Sketch.Matrix3D.Identity;
        try {
            // Push/Pop keeps style and light changes made inside the callback from leaking out.
            Push();
            try { callback(); } finally { Pop(); }
        }
        finally
        {
            // Restored even if the callback throws; Complete runs only on success.
            _building = null;
            _matrix = savedMatrix;
        }

        geometry.Complete();
        return geometry;
    }

    /// <summary>
    /// Draws a geometry previously returned from BuildGeometry.
    /// </summary>
    public CanvasElement Model(Geometry geometry)
    {
        Require3D(nameof(Model));
        if (geometry is null) throw new ArgumentNullException(nameof(geometry));

        if (_building != null)
        {
            // Inside a build, the model is nested using the current matrix.
            _building.AddMesh(_matrix, geometry.Vertices, geometry.Faces, null, null, double.NaN);
            return new CanvasElement(NewShape(ElemKinds.Model, 0, 0, System.Windows.Media.Matrix.Identity));
        }

        return new CanvasElement(RenderMesh(geometry.Vertices.ToArray(), geometry.Faces, convex: false, flat: false));
    }

    /// <summary>
    /// Geometry is just a list of vertices here, so there's nothing to free.
    /// </summary>
    public void FreeGeometry(Geometry geometry)
    {
        // Only the argument is checked.
        if (geometry is null) throw new ArgumentNullException(nameof(geometry));
    }

}
