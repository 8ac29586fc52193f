using System.Windows;
using System.Windows.Media;
using BelleVia.Sketch;

namespace BelleVia.Sketch;

/// <summary>
/// 3D meshes: the box and the plane, the orbit camera, and the engine that projects,
/// culls, shades and depth-sorts the faces of a mesh into a single canvas element.
/// </summary>
public partial class Canvas
{
    /// <summary>
    /// Draws a box with the given <paramref name="width"/>; height and depth default to the width.
    /// Only supported in <see cref="CanvasModes.Mode3D"/>.
    /// </summary>
    public CanvasElement Box(double width = 50, double height = double.NaN, double depth = double.NaN)
    {
        // Depth falls back to the height, which has itself fallen back to the width.
        if (double.IsNaN(height)) height = width;
        if (double.IsNaN(depth)) depth = height;
        // vertex coordinates −w/2…w/2 per axis, by bits of the index.
        var verts = new (double X, double Y, double Z)[8];
        // Bit 0 picks the x sign, bit 1 y, bit 2 z: vertex 5 (binary 101) is (+w/2, −h/2, +d/2).
        for (int v = 0; v < 8; v++)
            verts[v] = ((v & 1) != 0 ? width / 2 : -width / 2,
                        (v & 2) != 0 ? height / 2 : -height / 2,
                        (v & 4) != 0 ? depth / 2 : -depth / 2);

        // Closed, so the faces are cullable. DrawMesh turns each face outward from the origin, so
        // the winding in BoxFaces doesn't matter.
        return DrawMesh(verts, BoxFaces, true, true, true);
    }

    // The six faces of the box, as indices into its 8 vertices.
    static readonly int[][] BoxFaces = new[]
    {
        new[] { 4, 5, 7, 6 }, new[] { 0, 2, 3, 1 }, new[] { 1, 3, 7, 5 },
        new[] { 0, 4, 6, 2 }, new[] { 2, 6, 7, 3 }, new[] { 0, 1, 5, 4 }
    };

    /// <summary>
    /// Draws a flat grid in the plane z = 0, centred at the origin.
    /// detailX and detailY (1, default) are the number of cells along x and y.
    /// </summary>
    public CanvasElement Plane(double width = 50, double height = double.NaN, int detailX = 1, int detailY = 1)
    {
        if (double.IsNaN(height)) height = width;

        // The edges are drawn only for a single cell.
        bool edges = detailX <= 1 && detailY <= 1;
        // Clamped after the edge test, so a detail of 0 still counts as a single cell.
        detailX = Math.Max(detailX, 1);
        detailY = Math.Max(detailY, 1);

        var verts = new List<(double X, double Y, double Z)>();
        for (int dy = 0; dy <= detailY; dy++)
            for (int dx = 0; dx <= detailX; dx++)
                verts.Add((dx / (double)detailX * width - width / 2, dy / (double)detailY * height - height / 2, 0));

        var faces = new List<int[]>();
        for (int dy = 0; dy < detailY; dy++)
            AddGridRow(faces, dy * (detailX + 1), (dy + 1) * (detailX + 1), detailX);

        // Not closed: the faces aren't cullable, so the plane shows from both sides.
        return DrawMesh(verts.ToArray(), faces, false, true, edges, flat: true);
    }

    /// <summary>
    /// 60°. With a 300 px tall canvas the camera sits 150 / tan 30° ≈ 260 px in front of the screen
    /// plane.
    /// </summary>
    const double CameraFov = Math.PI / 3; // угол обзора камеры перспективной проекции

    /// <summary>
    /// Вращение камеры вокруг сцены мышью: левая кнопка вращает, правая сдвигает,
    /// колесо приближает. Движения продолжаются по инерции и затухают.
    /// </summary>
    public void OrbitControl(double sensitivityX = 1, double sensitivityY = 1, double sensitivityZ = 1)
    {
        // Meant to be called once per frame from a callback. Each call advances the inertia one
        // step and appends the orbit transform to the matrix.
        double w = _playground.ActualWidth, h = _playground.ActualHeight;

        // Distance of the camera from the screen plane.
        double cz = h / 2 / Math.Tan(CameraFov / 2);
        double min = Math.Min(w, h);

        // A drag counts only while it started in the canvas.
        int buttons = Buttons;
        // Releasing all buttons ends the drag; a new one counts only after MouseDown in the canvas
        // sets the flag again.
        if (buttons == 0) _pressedInCanvas = false;
        double mx = MouseX, my = MouseY;
        double dx = double.IsNaN(_orbitLastX) ? 0 : mx - _orbitLastX;
        double dy = double.IsNaN(_orbitLastY) ? 0 : my - _orbitLastY;
        _orbitLastX = mx; _orbitLastY = my;

        // While both buttons are down the left one wins.
        if (_pressedInCanvas && min > 0)
        {
            // A drag the length of the shorter canvas side adds 0.6 rad per frame of rotation
            // velocity; with the 0.85 decay that totals about 4 rad.
            if ((buttons & 1) != 0)
            {
                // Dragging with the left button adds rotation velocity.
                _rotateVelocityX += sensitivityX * dx / min * 0.6;
                _rotateVelocityY += sensitivityY * dy / min * 0.6;
            }
            else if ((buttons & 2) != 0)
            {
                // Dragging with the right button adds pan velocity.
                _moveVelocityX += dx * 0.15;
                // Pan velocity is in pixels: a 10 px drag adds 1.5 px per frame.
                _moveVelocityY += dy * 0.15;
            }
        }

        // The wheel is cumulative: each change adds a zoom step.
        double wheel = _playground.Wheel;
        // The first reading only sets the baseline. Only the sign of a change counts, so one notch
        // and a fast spin add the same step.
        double dWheel = double.IsNaN(_orbitLastWheel) ? 0 : wheel - _orbitLastWheel;
        _orbitLastWheel = wheel;
        if (dWheel != 0)
        {
            // One step adds 0.01. Decaying by 0.85 until below 0.001, it multiplies the zoom by
            // about 10^0.06 ≈ 1.15.
            _zoomVelocity += Math.Sign(dWheel) * sensitivityZ * 0.01;
        }

        // Rotation inertia: decays by 0.85 per frame.
        if (_rotateVelocityX * _rotateVelocityX + _rotateVelocityY * _rotateVelocityY > 1e-6)
        {
            _orbitYaw += _rotateVelocityX;
            _orbitPitch -= _rotateVelocityY;
            _rotateVelocityX *= 0.85; _rotateVelocityY *= 0.85;
        }
        else _rotateVelocityX = _rotateVelocityY = 0;

        // Zoom inertia: the zoom changes by powers of ten, kept within 0.1..10.
        if (Math.Abs(_zoomVelocity) > 1e-3)
        {
            // A larger zoom pushes the scene away. At 2 it moves back by cz and shows at half
            // size. At 0.1 the screen plane is 0.1·cz from the camera, exactly the clipping
            // distance.
            _orbitZoom = Math.Clamp(_orbitZoom * Math.Pow(10, _zoomVelocity), 0.1, 10);
            _zoomVelocity *= 0.85;
        }
        else _zoomVelocity = 0;

        // Pan inertia, scaled by the zoom.
        if (_moveVelocityX * _moveVelocityX + _moveVelocityY * _moveVelocityY > 1e-4)
        {
            // Panning covers more ground at a larger zoom, where the scene is drawn smaller.
            _orbitPanX += _moveVelocityX * _orbitZoom;
            _orbitPanY += _moveVelocityY * _orbitZoom;
            _moveVelocityX *= 0.85; _moveVelocityY *= 0.85;
        }
        else _moveVelocityX = _moveVelocityY = 0;

        // The pan and the zoom go before the rotations, so the scene turns around
        // its own centre.
        Transform(BelleVia.Sketch.Matrix3D.Translate(_orbitPanX, _orbitPanY, 0));

        // Zoom moves the scene along the view direction.
        Transform(BelleVia.Sketch.Matrix3D.Translate(0, 0, cz * (1 - _orbitZoom)));
        Transform(BelleVia.Sketch.Matrix3D.RotateX(_orbitPitch));
        // The _view product below repeats these four factors in the same order, so the lights turn
        // with the geometry.
        Transform(BelleVia.Sketch.Matrix3D.RotateY(_orbitYaw));

        // The lights follow the same camera.
        _view = BelleVia.Sketch.Matrix3D.RotateY(_orbitYaw) * BelleVia.Sketch.Matrix3D.RotateX(_orbitPitch)
              * BelleVia.Sketch.Matrix3D.Translate(0, 0, cz * (1 - _orbitZoom))
              * BelleVia.Sketch.Matrix3D.Translate(_orbitPanX, _orbitPanY, 0) * _view;
    }

    /// <summary>
    /// Two triangles per cell between two rows of count + 1 vertices starting at row and next. With
    /// count 2, row 0, next 3: (0,1,4), (0,4,3), (1,2,5), (1,5,4).
    /// </summary>
    static void AddGridRow(List<int[]> faces, int row, int next, int count)
    {
        for (int i = 0; i < count; i++)
        {
            faces.Add(new[] { row + i, row + i + 1, next + i + 1 });
            faces.Add(new[] { row + i, next + i + 1, next + i });
        }
    }

    // A mesh face: indices into the vertices, whether it can be back-face culled, and
    // optional per-face style. VertexFills/VertexStrokes hold a colour per outer vertex;
    // Holes are inner rings (with their open flag).
    internal sealed record MeshFace(int[] Indices, bool Cullable, Brush Fill = null,
        Brush Stroke = null, double Weight = double.NaN, bool Open = false,
        System.Collections.Generic.IReadOnlyList<(int[] Indices, bool Open)> Holes = null,
        (double X, double Y, double Z)? Normal = null, bool TwoSided = false,
        Brush[] VertexFills = null, Brush[] VertexStrokes = null)
    {
        // Outer ring first, then each hole ring.
        public IEnumerable<int> AllIndices => Holes == null ? Indices
            : Indices.Concat(Holes.SelectMany(h => h.Indices));
    }

    // A face ready for drawing with its encoded colour; per-vertex colours come with
    // the triangulation of the face.
    internal readonly record struct DrawnFace(MeshFace Face, double Color, double[] VertexFills = null, double[] VertexStrokes = null, int[] Triangles = null);

    // Turns the faces outward (relative to the inside point, the origin by default),
    // drops degenerate ones, and draws them.
    CanvasElement DrawMesh((double X, double Y, double Z)[] vertices, IReadOnlyList<int[]> faces, bool closed, bool convex, bool edges,
        Func<(double X, double Y, double Z), (double X, double Y, double Z)> inside = null, bool flat = false)
    {
        var meshFaces = new List<MeshFace>(faces.Count);
        foreach (var face in faces)
        {
            if (!IsOutward(vertices, face, inside, out bool flip)) continue;
            // Only faces of a closed mesh may be culled; degenerate faces were skipped above.
            meshFaces.Add(new MeshFace(flip ? face.Reverse().ToArray() : face, closed));
        }

        if (_building != null)
        {
            // Hidden edges are recorded as a transparent stroke.
            _building.AddMesh(_matrix, vertices, meshFaces, _fill, edges ? _stroke : Brushes.Transparent, _strokeWeight);
            return new CanvasElement(NewShape(ElemKinds.Model, 0, 0, System.Windows.Media.Matrix.Identity));
        }

        var elem = RenderMesh(vertices, meshFaces, convex, flat);
        if (!edges) elem.Stroke = Brushes.Transparent;
        return new CanvasElement(elem);
    }

    /// <summary>
    /// Projects the mesh through the current matrix with a perspective camera, drops the
    /// faces too close to the camera and the back faces, shades the rest with the lights
    /// and hands them to a single element, farthest first.
    /// </summary>
    Elem RenderMesh((double X, double Y, double Z)[] vertices, IReadOnlyList<MeshFace> faces, bool convex, bool flat)
    {
        // The camera is on the axis through the canvas centre, cz from the z = 0 plane. Points at
        // z = 0 keep their size; larger z is nearer and drawn larger.
        double cx = _playground.ActualWidth / 2, cy = _playground.ActualHeight / 2;
        double cz = cy / Math.Tan(CameraFov / 2);

        var model = new (double X, double Y, double Z)[vertices.Length];
        var screen = new (double X, double Y)[vertices.Length];
        // A zero-height canvas gives cz = 0; nothing is projected and no face is drawn.
        bool visible = cz > 0;
        var clipped = new bool[vertices.Length];          // closer than a tenth of the camera distance
        for (int i = 0; i < vertices.Length && visible; i++)
        {
            model[i] = _matrix.Apply(vertices[i].X, vertices[i].Y, vertices[i].Z);

            double distance = cz - model[i].Z;

            // With cz ≈ 260, vertices closer than 26 px are clipped, including any behind the
            // camera, so distance and scale stay positive.
            clipped[i] = distance < cz / 10;

            double scale = cz / distance;
            screen[i] = (cx + (model[i].X - cx) * scale, cy + (model[i].Y - cy) * scale);
        }

        // A mirroring matrix reverses the screen winding, so culling and Newell normals flip their
        // sign.
        double orientation = _matrix.Determinant < 0 ? -1 : 1;
        bool allCullable = faces.Count > 0;

        var items = new List<(double Depth, DrawnFace Face)>();
        if (visible)
        {
            foreach (var f in faces)
            {
                var idx = f.Indices;

                // A face is dropped whole if any vertex, holes included, is too near.
                if (f.AllIndices.Any(i => clipped[i])) continue;

                var fill = f.Fill ?? _fill;
                bool transparent = f.VertexFills == null ? IsTransparent(fill) : f.VertexFills.All(IsTransparent);
                // Transparent faces are never culled.
                bool cullable = f.Cullable && !transparent;
                allCullable &= cullable;

                // Back-face culling by the winding on screen.
                if (cullable)
                {
                    double area = 0;
                    for (int i = 0; i < idx.Length; i++)
                    {
                        var a = screen[idx[i]]; var b = screen[idx[(i + 1) % idx.Length]];
                        area += a.X * b.Y - b.X * a.Y;
                    }
                    // Faces whose signed screen area, after the mirroring sign, is not positive
                    // are back faces; zero-area faces are dropped too.
                    if (area * orientation <= 0) continue;
                }

                // Face centre relative to the camera.
                double mx = 0, my = 0, mz = 0;
                foreach (int i in idx) { mx += model[i].X; my += model[i].Y; mz += model[i].Z; }
                // Relative to the camera at (cx, cy, cz). The squared length becomes the sort
                // depth, largest drawn first.
                mx = mx / idx.Length - cx;
                my = my / idx.Length - cy;
                mz = mz / idx.Length - cz;

                // A null face fill also encodes as −1.
                double color = transparent ? -1 : MeshArgb(f.Fill);
                double[] vertexFills = f.VertexFills?.Select(MeshArgb).ToArray();

                if (!transparent && IsShaded)
                {
                    (double X, double Y, double Z) normal;
                    if (f.Normal.HasValue)
                    {
                        var n = f.Normal.Value;
                        var origin = _matrix.Apply(0, 0, 0);
                        var end = _matrix.Apply(n.X, n.Y, n.Z);
                        normal = (end.X - origin.X, end.Y - origin.Y, end.Z - origin.Z);
                    }
                    else
                    {
                        // Newell's normal of the transformed polygon.
                        double nx = 0, ny = 0, nz = 0;
                        for (int i = 0; i < idx.Length; i++)
                        {
                            var a = model[idx[i]]; var b = model[idx[(i + 1) % idx.Length]];
                            nx += (a.Y - b.Y) * (a.Z + b.Z);
                            ny += (a.Z - b.Z) * (a.X + b.X);
                            nz += (a.X - b.X) * (a.Y + b.Y);
                        }
                        normal = (nx * orientation, ny * orientation, nz * orientation);

                        // A two-sided face is lit on the side facing the camera.
                        if (f.TwoSided && normal.X * -mx + normal.Y * -my + normal.Z * -mz < 0)
                            normal = (-normal.X, -normal.Y, -normal.Z);
                    }

                    var center = (mx + cx, my + cy, mz + cz);
                    // Lit at the face centroid in model space.
                    double shade = Shade(normal, center, fill);
                    if (shade >= 0) color = shade;

                    if (vertexFills != null)
                        for (int i = 0; i < vertexFills.Length; i++)
                        {
                            double vertexShade = IsTransparent(f.VertexFills[i]) ? -1 : Shade(normal, center, f.VertexFills[i]);
                            if (vertexShade >= 0) vertexFills[i] = vertexShade;
                        }
                }

                int[] triangles = null;
                double[] vertexStrokes = f.VertexStrokes?.Select(b => MeshArgb(b ?? _stroke)).ToArray();
                if (vertexFills != null || vertexStrokes != null)
                {
                    // Triangulated in screen coordinates. With only per-vertex strokes the
                    // triangle list is empty.
                    triangles = vertexFills == null ? Array.Empty<int>() : Triangulate(idx.Select(i => screen[i]).ToArray());
                    // Missing arrays are filled with the face colour (0 when transparent), so both
                    // lists have one entry per vertex.
                    vertexFills ??= Enumerable.Repeat(transparent ? 0 : color, idx.Length).ToArray();
                    vertexStrokes ??= Enumerable.Repeat(MeshArgb(f.Stroke ?? _stroke), idx.Length).ToArray();
                }

                items.Add((mx * mx + my * my + mz * mz, new DrawnFace(f, color, vertexFills, vertexStrokes, triangles)));
            }
        }

        // Painter's order: the farthest faces first.
        items.Sort((a, b) => b.Depth.CompareTo(a.Depth));

        bool noFill = faces.All(f => f.VertexFills == null && IsTransparent(f.Fill ?? _fill));
        var elem = NewShape(ElemKinds.Model, 0, 0, System.Windows.Media.Matrix.Identity);
        // The leading flag is set for convex, fully cullable meshes, for meshes with no fill at
        // all, and for flat shapes.
        elem.Points = MeshPoints(convex && allCullable || noFill || flat, items.Select(d => d.Face),
            (i, list) => { list.Add(screen[i].X); list.Add(screen[i].Y); });
        return elem;
    }

    // Ear-clipping triangulation of a simple polygon; returns triples of indices into p.
    internal static int[] Triangulate(IReadOnlyList<(double X, double Y)> p)
    {
        var result = new List<int>();
        var remaining = Enumerable.Range(0, p.Count).ToList();

        // The sign of the area fixes the orientation, so the turn tests work for either winding.
        double area = 0;
        for (int i = 0; i < p.Count; i++) area += p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y;
        double sign = area >= 0 ? 1 : -1;

        // Positive when a→b→c turns the same way as the polygon.
        double Turn(int a, int b, int c) => ((p[b].X - p[a].X) * (p[c].Y - p[a].Y) - (p[b].Y - p[a].Y) * (p[c].X - p[a].X)) * sign;
        // The tests are strict, so a vertex lying on an ear's edge does not block it.
        bool Inside(int q, int a, int b, int c) => Turn(a, b, q) > 0 && Turn(b, c, q) > 0 && Turn(c, a, q) > 0;

        while (remaining.Count > 3)
        {
            int ear = -1, degenerate = -1;
            for (int i = 0; i < remaining.Count && ear < 0; i++)
            {
                int a = remaining[(i + remaining.Count - 1) % remaining.Count];
                int b = remaining[i];
                int c = remaining[(i + 1) % remaining.Count];
                double turn = Turn(a, b, c);
                if (turn == 0 && degenerate < 0) degenerate = i;
                if (turn <= 0) continue;
                // A convex corner with no other vertex inside is an ear.
                if (remaining.Any(q => q != a && q != b && q != c && Inside(q, a, b, c))) continue;
                ear = i;
            }

            // With no ear, one collinear corner is removed to make progress. If there is none
            // either, the loop stops and the rest is fanned.
            if (ear < 0)
            {
                // No ear left: drop a collinear vertex, or give up.
                if (degenerate < 0) break;
                remaining.RemoveAt(degenerate);
            }
            else
            {
                result.Add(remaining[(ear + remaining.Count - 1) % remaining.Count]);
                result.Add(remaining[ear]);
                result.Add(remaining[(ear + 1) % remaining.Count]);
                remaining.RemoveAt(ear);
            }
        }

        // Fans what remains from its first vertex, normally just the last triangle. A square gives
        // one ear plus this fan: 6 indices.
        for (int t = 1; t + 1 < remaining.Count; t++)
        {
            result.Add(remaining[0]);
            result.Add(remaining[t]);
            result.Add(remaining[t + 1]);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Only solid brushes with alpha 0 count; other brush types are treated as visible.
    /// </summary>
    internal static bool IsTransparent(Brush b) => b is SolidColorBrush s && s.Color.A == 0;

    // Encoded brush for the element; -1 when there is none.
    static double MeshArgb(Brush b) => b is null ? -1 : Elem.EncodeBrush(b);

    // The element's point list: a flag, then per polygon its vertex count (negative when
    // open), colour, stroke and weight, and its vertices. Faces with per-vertex colours use
    // colour -3 and are followed by the colours and their triangles; holes use colour -2.
    static double[] MeshPoints(bool twoPass, IEnumerable<DrawnFace> faces, Action<int, List<double>> vertex)
    {
        var points = new List<double> { twoPass ? 1 : 0 };

        void AddPolygon(int[] idx, bool open, double color, MeshFace face)
        {
            // A one-vertex face stays positive even when open.
            points.Add(open && idx.Length > 1 ? -idx.Length : idx.Length);
            points.Add(color);
            points.Add(MeshArgb(face.Stroke));
            points.Add(double.IsNaN(face.Weight) ? -1 : face.Weight);
            foreach (int i in idx) vertex(i, points);
        }

        foreach (var drawn in faces)
        {
            var face = drawn.Face;
            if (drawn.VertexFills != null)
            {
                AddPolygon(face.Indices, face.Open, -3, face);
                points.AddRange(drawn.VertexFills);
                points.AddRange(drawn.VertexStrokes);
                // Triangle count, then the triangle indices. These are positions within the face
                // (0..n−1), not mesh vertices.
                points.Add(drawn.Triangles.Length / 3);
                points.AddRange(drawn.Triangles.Select(t => (double)t));
            }
            else
            {
                AddPolygon(face.Indices, face.Open, drawn.Color, face);
                if (face.Holes != null)
                    foreach (var (hole, open) in face.Holes) AddPolygon(hole, open, -2, face);
            }
        }

        return points.ToArray();
    }

    static bool IsOutward((double X, double Y, double Z)[] v, int[] face, Func<(double X, double Y, double Z), (double X, double Y, double Z)> inside, out bool flip)
    {
        // The normal comes from the first three vertices only.
        var a = v[face[0]]; var b = v[face[1]]; var c = v[face[2]];
        double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
        double vx = c.X - b.X, vy = c.Y - b.Y, vz = c.Z - b.Z;
        double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;

        // Degenerate faces (collinear or coincident vertices) are dropped.
        double nLen = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        double scale = Math.Max(Math.Abs(ux) + Math.Abs(uy) + Math.Abs(uz), Math.Abs(vx) + Math.Abs(vy) + Math.Abs(vz));
        flip = false;
        // The test is relative: edges about 10 units long give a threshold of about 1e-7 on the
        // normal length.
        if (nLen <= 1e-9 * scale * scale || nLen == 0) return false;

        // The face is flipped when its normal points toward the inside point.
        double cx = 0, cy = 0, cz = 0;
        foreach (int i in face) { cx += v[i].X; cy += v[i].Y; cz += v[i].Z; }
        var centroid = (X: cx / face.Length, Y: cy / face.Length, Z: cz / face.Length);
        // Without an inside function the origin is the inside point, so such meshes are expected
        // to be centred on it.
        var q = inside != null ? inside(centroid) : (X: 0.0, Y: 0.0, Z: 0.0);
        flip = nx * (centroid.X - q.X) + ny * (centroid.Y - q.Y) + nz * (centroid.Z - q.Z) < 0;
        return true;
    }
}
