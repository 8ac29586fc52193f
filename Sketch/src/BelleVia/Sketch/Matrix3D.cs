namespace BelleVia.Sketch;

/// <summary>
/// An affine 3D transform for row vectors: a point (x, y, z) maps to
/// (x, y, z) · [3×3 rows] + (offsets). In a product the left operand is applied first.
/// </summary>
public readonly struct Matrix3D
{
    public readonly double M11, M12, M13, M21, M22, M23, M31, M32, M33, OffsetX, OffsetY, OffsetZ;

    /// <summary>
    /// The three rows of the 3×3 part, then the offsets.
    /// </summary>
    public Matrix3D(double m11, double m12, double m13, double m21, double m22, double m23,
                    double m31, double m32, double m33, double offsetX, double offsetY, double offsetZ)
    {
        M11 = m11; M12 = m12; M13 = m13;
        M21 = m21; M22 = m22; M23 = m23;
        M31 = m31; M32 = m32; M33 = m33;
        OffsetX = offsetX; OffsetY = offsetY; OffsetZ = offsetZ;
    }

    public static Matrix3D Identity { get; } = new(1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0);

    /// <summary>
    /// The 2D transform x' = a x + c y + e, y' = b x + d y + f; z stays.
    /// </summary>
    public static Matrix3D From2D(double a, double b, double c, double d, double e, double f) =>
        new(a, b, 0, c, d, 0, 0, 0, 1, e, f, 0);

    public static Matrix3D Translate(double x, double y, double z) => new(1, 0, 0, 0, 1, 0, 0, 0, 1, x, y, z);

    public static Matrix3D Scale(double x, double y, double z) => new(x, 0, 0, 0, y, 0, 0, 0, z, 0, 0, 0);

    /// <summary>
    /// Turns y toward z by the angle in radians.
    /// </summary>
    public static Matrix3D RotateX(double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        return new(1, 0, 0, 0, c, s, 0, -s, c, 0, 0, 0);
    }

    /// <summary>
    /// Turns z toward x by the angle in radians.
    /// </summary>
    public static Matrix3D RotateY(double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        return new(c, 0, -s, 0, 1, 0, s, 0, c, 0, 0, 0);
    }

    /// <summary>
    /// Turns x toward y by the angle in radians: clockwise on the screen, where y points down.
    /// </summary>
    public static Matrix3D RotateZ(double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        return new(c, s, 0, -s, c, 0, 0, 0, 1, 0, 0, 0);
    }

    /// <summary>
    /// a * b applies a first, then b.
    /// </summary>
    public static Matrix3D operator *(Matrix3D a, Matrix3D b) => new(
        a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31,
        a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32,
        a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33,
        a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31,
        a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32,
        a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33,
        a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31,
        a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32,
        a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33,
        a.OffsetX * b.M11 + a.OffsetY * b.M21 + a.OffsetZ * b.M31 + b.OffsetX,
        a.OffsetX * b.M12 + a.OffsetY * b.M22 + a.OffsetZ * b.M32 + b.OffsetY,
        a.OffsetX * b.M13 + a.OffsetY * b.M23 + a.OffsetZ * b.M33 + b.OffsetZ);

    public (double X, double Y, double Z) Apply(double x, double y, double z) => (
        x * M11 + y * M21 + z * M31 + OffsetX,
        x * M12 + y * M22 + z * M32 + OffsetY,
        x * M13 + y * M23 + z * M33 + OffsetZ);

    /// <summary>
    /// Determinant of the 3×3 part; negative when the transform mirrors.
    /// </summary>
    public double Determinant =>
        M11 * (M22 * M33 - M23 * M32) - M12 * (M21 * M33 - M23 * M31) + M13 * (M21 * M32 - M22 * M31);

    /// <summary>
    /// The x and y part as a WPF matrix, for elements drawn flat on the screen.
    /// </summary>
    public System.Windows.Media.Matrix To2D() => new(M11, M12, M21, M22, OffsetX, OffsetY);
}
