namespace BelleVia.Sketch;

// Surfaces of revolution: cylinder, cone and torus.
public partial class Canvas
{
    /// <summary>
    /// Draws a cylinder. Only supported in
    /// <see cref="CanvasModes.Mode3D"/>. <paramref name="detailX"/> is the circumferential
    /// resolution, <paramref name="detailY"/> the number of height segments.
    /// </summary>
    public CanvasElement Cylinder(double radius = 50, double height = double.NaN, int detailX = 24, int detailY = 1,
        bool bottomCap = true, bool topCap = true)
    {
        // Height defaults to the radius, not the diameter.
        if (double.IsNaN(height)) height = radius;

        return TruncatedCone(radius, radius, height, detailX, detailY, bottomCap, topCap);
    }

    /// <summary>
    /// Draws a cone (a cylinder with a zero-radius tip). Only supported in <see cref="CanvasModes.Mode3D"/>.
    /// </summary>
    public CanvasElement Cone(double radius = 50, double height = double.NaN, int detailX = 24, int detailY = 1,
        bool cap = true)
    {
        if (double.IsNaN(height)) height = radius;

        return TruncatedCone(radius, 0, height, detailX, detailY, cap, false);
    }

    // A truncated cone along y, centred at the origin (a cone has topRadius 0).
    CanvasElement TruncatedCone(double bottomRadius, double topRadius, double height, int detailX, int detailY,
        bool bottomCap, bool topCap)
    {
        // Decided on the requested detail, before clamping.
        bool edges = detailX <= 24 && detailY <= 16;
        detailX = Math.Max(detailX, 3);
        detailY = Math.Max(detailY, 1);

        // Rings from bottom to top, the radius interpolated linearly.
        var verts = new List<(double X, double Y, double Z)>();
        for (int dy = 0; dy <= detailY; dy++)
        {
            double f = dy / (double)detailY;
            // z here is the height along y, from −height/2 at the bottom ring to +height/2 at the
            // top.
            double r = bottomRadius + (topRadius - bottomRadius) * f, z = height * (f - 0.5);

            for (int dx = 0; dx <= detailX; dx++)
            {
                // Column detailX repeats column 0 at 2π, so each ring has detailX + 1 vertices.
                double a = 2 * Math.PI * dx / detailX;

                verts.Add((r * Math.Sin(a), z, r * Math.Cos(a)));
            }
        }

        var faces = new List<int[]>();
        for (int dy = 0; dy < detailY; dy++) AddGridRow(faces, dy * (detailX + 1), (dy + 1) * (detailX + 1), detailX);

        // A cap disc: a centre vertex and a triangle fan over the ring.
        void Cap(int ring, double y)
        {
            int center = verts.Count;
            verts.Add((0, y, 0));
            // The last triangle uses the seam copy at ring + detailX.
            for (int dx = 0; dx < detailX; dx++) faces.Add(new[] { center, ring + dx, ring + dx + 1 });
        }

        // A zero-radius end is already a point and gets no cap. A cone's collapsed top ring yields
        // degenerate triangles, which DrawMesh drops.
        if (bottomCap && bottomRadius != 0) Cap(0, -height / 2);
        if (topCap && topRadius != 0) Cap(detailY * (detailX + 1), height / 2);

        // Closed, and so cullable, only if each end is capped or comes to a point.
        bool closed = (bottomCap || bottomRadius == 0) && (topCap || topRadius == 0);
        return DrawMesh(verts.ToArray(), faces, closed, true, edges);
    }

    /// <summary>
    /// Draws a torus (a ring swept by a tube circle) in the x-y plane. Only
    /// supported in <see cref="CanvasModes.Mode3D"/>. <paramref name="detailX"/> is the
    /// resolution around the ring, <paramref name="detailY"/> the resolution around the tube.
    /// </summary>
    public CanvasElement Torus(double radius = 50, double tubeRadius = 10, int detailX = 24, int detailY = 16)
    {
        // A degenerate torus draws nothing.
        if (radius == 0 || tubeRadius == 0) return DrawMesh(Array.Empty<(double, double, double)>(), Array.Empty<int[]>(), true, false, false);

        bool edges = detailX <= 24 && detailY <= 16;
        detailX = Math.Max(detailX, 3);
        detailY = Math.Max(detailY, 3);

        // detailY + 1 rings of detailX + 1 points: u runs around the tube, v around the ring.
        var verts = new List<(double X, double Y, double Z)>();
        for (int du = 0; du <= detailY; du++)
        {
            double u = 2 * Math.PI * du / detailY;
            double cu = Math.Cos(u), su = Math.Sin(u);
            // Distance of this tube ring from the z axis, between radius − tubeRadius and radius +
            // tubeRadius.
            double ringRadius = radius + tubeRadius * cu;
            for (int dv = 0; dv <= detailX; dv++)
            {
                double v = 2 * Math.PI * dv / detailX;
                verts.Add((ringRadius * Math.Cos(v), ringRadius * Math.Sin(v), tubeRadius * su));
            }
        }

        var faces = new List<int[]>();
        for (int du = 0; du < detailY; du++) AddGridRow(faces, du * (detailX + 1), (du + 1) * (detailX + 1), detailX);

        // A face points outward from the nearest point of the ring's centre circle.
        return DrawMesh(verts.ToArray(), faces, true, false, edges, p =>
        {
            // Points on the z axis fall back to the origin.
            double len = Math.Sqrt(p.X * p.X + p.Y * p.Y);
            return len == 0 ? (0.0, 0.0, 0.0) : (p.X / len * radius, p.Y / len * radius, 0.0);
        });
    }
}
