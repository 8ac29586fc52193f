using System.Windows.Media;

namespace BelleVia.Sketch;

/// <summary>
/// Colours packed as ARGB in one number (alpha in the top byte), as the mesh point lists carry
/// them.
/// </summary>
internal static class ColorUtil
{
    public static uint ToUInt32(Color c) => (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;

    public static Color FromUInt32(uint argb) =>
        Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
}
