using System.Windows;
using System.Windows.Media;

namespace BelleVia.Sketch;

/// <summary>
/// The visual of a model element: draws the polygons of a Canvas.MeshPoints list in their order.
/// Colour -1 stands for the element's Fill, stroke -1 for its Stroke, weight -1 for its
/// StrokeThickness.
/// </summary>
internal sealed class MeshShape : System.Windows.Shapes.Shape
{
    // One polygon: its points, open flag and style; holes are drawn with it (even-odd fill).
    sealed record Polygon(Point[] Points, bool Open, double Color, double Stroke, double Weight,
        double[] VertexFills, double[] VertexStrokes, int[] Triangles)
    {
        public readonly List<(Point[] Points, bool Open)> Holes = new();
    }

    readonly List<Polygon> _polygons = new();
    // With the flag set all fills are drawn first and all strokes after them.
    bool _twoPass;
    StreamGeometry _outline = new();

    /// <summary>
    /// Reads the point list: a flag, then per polygon its count (negative = open), colour,
    /// stroke, weight and x, y per vertex. Colour -2 makes it a hole of the polygon before;
    /// colour -3 is followed by the vertex fills, vertex strokes, triangle count and triangles.
    /// </summary>
    public void SetPoints(double[] p)
    {
        _polygons.Clear();
        _twoPass = p.Length > 0 && p[0] != 0;
        int i = 1;
        while (i < p.Length)
        {
            int count = (int)p[i], n = Math.Abs(count);
            double color = p[i + 1], stroke = p[i + 2], weight = p[i + 3];
            i += 4;
            var points = new Point[n];
            for (int k = 0; k < n; k++, i += 2) points[k] = new Point(p[i], p[i + 1]);

            if (color == -2)
            {
                if (_polygons.Count > 0) _polygons[^1].Holes.Add((points, count < 0));
                continue;
            }

            double[] fills = null, strokes = null;
            int[] triangles = null;
            if (color == -3)
            {
                fills = p[i..(i + n)];
                strokes = p[(i + n)..(i + 2 * n)];
                i += 2 * n;
                int t = (int)p[i++];
                triangles = p[i..(i + 3 * t)].Select(v => (int)v).ToArray();
                i += 3 * t;
            }
            _polygons.Add(new Polygon(points, count < 0, color, stroke, weight, fills, strokes, triangles));
        }

        // The outline of all polygons gives the element its size for layout.
        _outline = new StreamGeometry();
        using (var ctx = _outline.Open())
            foreach (var polygon in _polygons) AddFigure(ctx, polygon.Points, true, true);
        _outline.Freeze();
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override System.Windows.Media.Geometry DefiningGeometry => _outline;

    static void AddFigure(StreamGeometryContext ctx, Point[] points, bool closed, bool filled)
    {
        if (points.Length == 0) return;
        ctx.BeginFigure(points[0], filled, closed);
        if (points.Length > 1) ctx.PolyLineTo(points[1..], true, true);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var brushes = new Dictionary<double, Brush>();
        if (_twoPass)
        {
            foreach (var polygon in _polygons) DrawFill(dc, polygon, brushes);
            foreach (var polygon in _polygons) DrawStroke(dc, polygon, brushes);
        }
        else
            foreach (var polygon in _polygons)
            {
                DrawFill(dc, polygon, brushes);
                DrawStroke(dc, polygon, brushes);
            }
    }

    // An encoded colour; -1 is the fallback brush (Fill or Stroke), other negatives are none.
    static Brush BrushOf(double code, Brush fallback, Dictionary<double, Brush> brushes)
    {
        if (code == -1) return fallback;
        if (code < 0) return null;
        if (!brushes.TryGetValue(code, out var brush))
        {
            brush = new SolidColorBrush(ColorUtil.FromUInt32((uint)code));
            brush.Freeze();
            brushes[code] = brush;
        }
        return brush;
    }

    Color ColorOf(double code, Brush fallback) =>
        code >= 0 ? ColorUtil.FromUInt32((uint)code) : code == -1 && fallback is SolidColorBrush s ? s.Color : Colors.Transparent;

    void DrawFill(DrawingContext dc, Polygon polygon, Dictionary<double, Brush> brushes)
    {
        // Without triangles (only per-vertex strokes) the face is filled below with its vertex fill.
        if (polygon.VertexFills != null && polygon.Triangles.Length > 0)
        {
            var colors = polygon.VertexFills.Select(c => ColorOf(c, Fill)).ToArray();
            for (int t = 0; t + 2 < polygon.Triangles.Length; t += 3)
            {
                int a = polygon.Triangles[t], b = polygon.Triangles[t + 1], c = polygon.Triangles[t + 2];
                DrawBlended(dc, (polygon.Points[a], colors[a]), (polygon.Points[b], colors[b]), (polygon.Points[c], colors[c]));
            }
            return;
        }

        var brush = BrushOf(polygon.VertexFills is { Length: > 0 } fills ? fills[0] : polygon.Color, Fill, brushes);
        if (brush == null || brush is SolidColorBrush { Color.A: 0 } || polygon.Points.Length < 3) return;

        var geometry = new StreamGeometry { FillRule = FillRule.EvenOdd };
        using (var ctx = geometry.Open())
        {
            AddFigure(ctx, polygon.Points, true, true);
            foreach (var hole in polygon.Holes) AddFigure(ctx, hole.Points, true, true);
        }
        geometry.Freeze();
        dc.DrawGeometry(brush, null, geometry);
    }

    // Per-vertex colours: the triangle is cut into smaller ones, each filled with the colour
    // interpolated at its centre.
    static void DrawBlended(DrawingContext dc, (Point P, Color C) a, (Point P, Color C) b, (Point P, Color C) c)
    {
        const int n = 6;
        Point At(double u, double v) => new(a.P.X + (b.P.X - a.P.X) * u + (c.P.X - a.P.X) * v, a.P.Y + (b.P.Y - a.P.Y) * u + (c.P.Y - a.P.Y) * v);
        byte Mix(byte x, byte y, byte z, double u, double v) => (byte)Math.Round(x + (y - x) * u + (z - x) * v);
        Color ColorAt(double u, double v) => Color.FromArgb(Mix(a.C.A, b.C.A, c.C.A, u, v), Mix(a.C.R, b.C.R, c.C.R, u, v),
            Mix(a.C.G, b.C.G, c.C.G, u, v), Mix(a.C.B, b.C.B, c.C.B, u, v));

        void Cell(Point p0, Point p1, Point p2, double u, double v)
        {
            var brush = new SolidColorBrush(ColorAt(u, v));
            brush.Freeze();
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open()) AddFigure(ctx, new[] { p0, p1, p2 }, true, true);
            geometry.Freeze();
            // A hairline of the same colour hides the seams between the cells.
            dc.DrawGeometry(brush, new Pen(brush, 0.5), geometry);
        }

        for (int i = 0; i < n; i++)
            for (int j = 0; i + j < n; j++)
            {
                double u = (double)i / n, v = (double)j / n, d = 1.0 / n;
                Cell(At(u, v), At(u + d, v), At(u, v + d), u + d / 3, v + d / 3);
                if (i + j + 1 < n) Cell(At(u + d, v), At(u + d, v + d), At(u, v + d), u + 2 * d / 3, v + 2 * d / 3);
            }
    }

    void DrawStroke(DrawingContext dc, Polygon polygon, Dictionary<double, Brush> brushes)
    {
        double thickness = polygon.Weight < 0 ? StrokeThickness : polygon.Weight;
        if (thickness <= 0 || polygon.Points.Length == 0) return;

        if (polygon.VertexStrokes != null)
        {
            // Each edge blends from the colour of its start to that of its end.
            var colors = polygon.VertexStrokes.Select(c => ColorOf(c, Stroke)).ToArray();
            int n = polygon.Points.Length, edges = polygon.Open ? n - 1 : n;
            for (int k = 0; k < edges && n > 1; k++)
            {
                Point p0 = polygon.Points[k], p1 = polygon.Points[(k + 1) % n];
                Brush brush = colors[k] == colors[(k + 1) % n] ? new SolidColorBrush(colors[k])
                    : new LinearGradientBrush(colors[k], colors[(k + 1) % n], p0, p1) { MappingMode = BrushMappingMode.Absolute };
                brush.Freeze();
                dc.DrawLine(NewPen(brush, thickness), p0, p1);
            }
            return;
        }

        var stroke = BrushOf(polygon.Stroke, Stroke, brushes);
        if (stroke == null || stroke is SolidColorBrush { Color.A: 0 }) return;

        // A single vertex (ShapeKinds.Points) is a dot as wide as the stroke.
        if (polygon.Points.Length == 1)
        {
            dc.DrawEllipse(stroke, null, polygon.Points[0], thickness / 2, thickness / 2);
            return;
        }

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            AddFigure(ctx, polygon.Points, !polygon.Open, false);
            foreach (var hole in polygon.Holes) AddFigure(ctx, hole.Points, !hole.Open, false);
        }
        geometry.Freeze();
        dc.DrawGeometry(null, NewPen(stroke, thickness), geometry);
    }

    Pen NewPen(Brush brush, double thickness) => new(brush, thickness)
    {
        StartLineCap = StrokeStartLineCap,
        EndLineCap = StrokeEndLineCap,
        LineJoin = StrokeLineJoin
    };
}
