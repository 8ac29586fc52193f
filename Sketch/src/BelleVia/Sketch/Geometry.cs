using System.Windows;
using System.Windows.Media;

namespace BelleVia.Sketch;

/// <summary>
/// A model recorded by Canvas.BuildGeometry: vertices in its own space and the faces over them,
/// each with its style. Canvas.Model draws it under the matrix current then.
/// </summary>
public sealed class Geometry
{
    readonly List<(double X, double Y, double Z)> _vertices = new();
    readonly List<Canvas.MeshFace> _faces = new();
    // Flat elements are turned into faces by Complete: Canvas sets their size, points or path
    // only after handing them over.
    readonly List<(Elem Elem, Matrix3D Matrix)> _flats = new();

    internal Geometry()
    {
    }

    internal IReadOnlyList<(double X, double Y, double Z)> Vertices => _vertices;

    internal IReadOnlyList<Canvas.MeshFace> Faces => _faces;

    /// <summary>
    /// Records a flat 2D element drawn under the matrix m; it becomes a two-sided polygon face.
    /// </summary>
    internal void AddFlat(Elem elem, Matrix3D m) => _flats.Add((elem, m));

    /// <summary>
    /// Adds a mesh transformed by m. A non-null fill or stroke and a weight that is not NaN
    /// replace the faces' own.
    /// </summary>
    internal void AddMesh(Matrix3D m, IReadOnlyList<(double X, double Y, double Z)> vertices, IEnumerable<Canvas.MeshFace> faces,
        Brush fill, Brush stroke, double weight)
    {
        int start = _vertices.Count;
        foreach (var v in vertices) _vertices.Add(m.Apply(v.X, v.Y, v.Z));

        // A mirroring matrix turns the winding around, so the faces are reversed to stay outward.
        bool mirror = m.Determinant < 0;
        T[] Order<T>(T[] a) => a == null || !mirror ? a : a.Reverse().ToArray();
        int[] Shift(int[] indices) => Order(indices.Select(i => i + start).ToArray());
        var origin = m.Apply(0, 0, 0);

        foreach (var f in faces)
        {
            var n = f.Normal is { } normal ? m.Apply(normal.X, normal.Y, normal.Z) : default;
            _faces.Add(f with
            {
                Indices = Shift(f.Indices),
                Holes = f.Holes?.Select(h => (Shift(h.Indices), h.Open)).ToList(),
                Fill = fill ?? f.Fill,
                Stroke = stroke ?? f.Stroke,
                Weight = double.IsNaN(weight) ? f.Weight : weight,
                Normal = f.Normal.HasValue ? (n.X - origin.X, n.Y - origin.Y, n.Z - origin.Z) : null,
                VertexFills = Order(f.VertexFills),
                VertexStrokes = Order(f.VertexStrokes)
            });
        }
    }

    /// <summary>
    /// Turns the recorded flat elements into faces; called once the build callback has run.
    /// </summary>
    internal void Complete()
    {
        foreach (var (elem, m) in _flats)
            foreach (var (points, open) in Outline(elem))
            {
                int start = _vertices.Count;
                foreach (var p in points)
                {
                    // Own transform, then the place of the element, then the build matrix.
                    var q = elem.OwnTransform.Transform(p);
                    _vertices.Add(m.Apply(q.X + elem.Left, q.Y + elem.Top, 0));
                }
                // A line has nothing to fill.
                var fill = elem.Kind == ElemKinds.Line ? Brushes.Transparent : elem.Fill;
                _faces.Add(new Canvas.MeshFace(Enumerable.Range(start, points.Count).ToArray(), false, fill, elem.Stroke,
                    elem.StrokeThickness, open, TwoSided: true));
            }
        _flats.Clear();
    }

    // The outline of a flat element in its own coordinates, as polygons with their open flag.
    static IEnumerable<(List<Point> Points, bool Open)> Outline(Elem elem)
    {
        switch (elem.Kind)
        {
            case ElemKinds.Ellipse:
            {
                double rx = elem.Width / 2, ry = elem.Height / 2;
                // About one segment per 4 pixels of the circumference.
                int count = Math.Clamp((int)(Math.PI * (rx + ry) / 4), 12, 120);
                var points = Enumerable.Range(0, count).Select(i => 2 * Math.PI * i / count)
                    .Select(a => new Point(rx + rx * Math.Cos(a), ry + ry * Math.Sin(a))).ToList();
                yield return (points, false);
                break;
            }
            case ElemKinds.Rect:
                yield return (new List<Point> { new(0, 0), new(elem.Width, 0), new(elem.Width, elem.Height), new(0, elem.Height) }, false);
                break;
            case ElemKinds.Line:
            case ElemKinds.Polygon:
            case ElemKinds.Polyline:
            {
                var points = new List<Point>(Elem.ToPoints(elem.Points ?? Array.Empty<double>()));
                if (points.Count > 0) yield return (points, elem.Kind != ElemKinds.Polygon);
                break;
            }
            case ElemKinds.Path:
            {
                if (string.IsNullOrEmpty(elem.Path)) break;
                var flat = System.Windows.Media.Geometry.Parse(elem.Path).GetFlattenedPathGeometry(0.25, ToleranceType.Absolute);
                foreach (var figure in flat.Figures)
                {
                    var points = new List<Point> { figure.StartPoint };
                    foreach (var segment in figure.Segments)
                        if (segment is PolyLineSegment poly) points.AddRange(poly.Points);
                        else if (segment is LineSegment line) points.Add(line.Point);
                    // A closed figure must not repeat its start point.
                    if (points.Count > 1 && points[^1] == points[0]) points.RemoveAt(points.Count - 1);
                    yield return (points, !figure.IsClosed);
                }
                break;
            }
        }
    }
}
