using System;
using System.IO;
using System.IO.Packaging;
using System.Runtime.InteropServices;
using System.Windows;

namespace Coder.Core.Programming;

/// <summary>
/// Replaces the embedded icon group of a PE file (an executable we've just written) with the Coder
/// icon, via the standard Win32 resource-update API. Best effort: returns false (so the caller can
/// warn) rather than throwing when the file can't be rewritten (locked by a running instance, the
/// icon resource can't be read, …). The assembly resource (manifest, version info) is untouched.
/// </summary>
internal static class ExecutableIcon
{
    private const string CoderIcon = "pack://application:,,,/Coder;component/Resources/Images/Coder.ico";

    private const int RT_ICON = 3;
    private const int RT_GROUP_ICON = 14;
    private const int IconGroupId = 1;

    private const int DirSize = 6;       // NEWHEADER: reserved, type, count
    private const int EntrySize = 16;    // ICONDIRENTRY: width, height, colors, reserved, planes, bitCount, bytesInRes, imageOffset
    private const int GroupEntrySize = 14; // GRPICONDIRENTRY: the 16-byte entry minus the final uint32 offset

    [DllImport("kernel32.dll", EntryPoint = "BeginUpdateResource", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint BeginUpdateResource(string fileName, bool deleteExistingResources);

    [DllImport("kernel32.dll", EntryPoint = "UpdateResource", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool UpdateResource(nint update, nint type, nint name, ushort language, byte[] data, uint size);

    [DllImport("kernel32.dll", EntryPoint = "EndUpdateResource", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EndUpdateResource(nint update, bool discard);

    /// <summary>Replaces the icon group of the PE at <paramref name="exe"/> with the Coder icon.</summary>
    public static bool Apply(string exe)
    {
        try
        {
            _ = PackUriHelper.UriSchemePack; // force PackWebRequestFactory registration for the pack URI below
            byte[] ico;
            using (Stream? resource = Application.GetResourceStream(new Uri(CoderIcon))?.Stream)
            {
                if (resource is null) return false; // not packed/running as the app — nothing to apply
                using MemoryStream buf = new MemoryStream();
                resource.CopyTo(buf);
                ico = buf.ToArray();
            }
            return Apply(exe, ico);
        }
        catch (Exception) // the icon API is optional; never let a failure here break an export
        {
            return false;
        }
    }

    private static bool Apply(string exe, byte[] ico)
    {
        // The ICO header is reserved, type and count as three little-endian uint16 values, so the
        // type is read at offset 2 and the count at offset 4.
        if (ico.Length < DirSize || BitConverter.ToUInt16(ico, 2) != 1) return false; // 1 = icon (2 = cursor)
        int count = BitConverter.ToUInt16(ico, 4);
        // The directory must fit before any image is read; for example, 3 images need at least 6 +
        // 3 × 16 = 54 bytes.
        if (count == 0 || ico.Length < DirSize + count * EntrySize) return false;

        // For 3 images the group is 6 + 3 × 14 = 48 bytes, and its header is copied unchanged.
        byte[] group = new byte[DirSize + count * GroupEntrySize];
        Array.Copy(ico, group, DirSize);

        // Passing false keeps the file's other resources, such as the manifest and version info.
        nint update = BeginUpdateResource(exe, deleteExistingResources: false);
        if (update == IntPtr.Zero) return false;

        bool ok = true;
        for (int i = 0; ok && i < count; i++)
        {
            int e = DirSize + i * EntrySize;
            int imageSize = BitConverter.ToInt32(ico, e + 8);
            int imageOffset = BitConverter.ToInt32(ico, e + 12);
            // Comparing the offset against Length minus size keeps offset plus size from
            // overflowing int.
            if (imageSize <= 0 || imageOffset < 0 || imageOffset > ico.Length - imageSize) { ok = false; break; }

            byte[] image = new byte[imageSize];
            Array.Copy(ico, imageOffset, image, 0, imageSize);
            // Images get resource IDs 1 to count, and the group entries refer to them by these
            // IDs.
            ushort imageId = (ushort)(i + 1);
            ok = UpdateResource(update, RT_ICON, imageId, 0, image, (uint)imageSize);

            int g = DirSize + i * GroupEntrySize;
            // These 12 bytes are width through bytesInRes, which sits at bytes 8 to 11.
            Array.Copy(ico, e, group, g, 12);                       // same dimensions/planes/bitCount/bytesInRes
            BitConverter.GetBytes(imageId).CopyTo(group, g + 12);   // nID of the RT_ICON resource instead of a file offset
        }
        ok = ok && UpdateResource(update, RT_GROUP_ICON, IconGroupId, 0, group, (uint)group.Length);

        // On any failure the pending changes are discarded so the file stays as it was, and true
        // needs both a successful commit and every update to have succeeded.
        return EndUpdateResource(update, discard: !ok) && ok;
    }

    /// <summary>
    /// Integer type and name IDs are passed as pointer values, and language 0 is neutral.
    /// </summary>
    private static bool UpdateResource(nint update, int type, int name, ushort language, byte[] data, uint size) =>
        UpdateResource(update, new IntPtr(type), new IntPtr(name), language, data, size);
}
