using System.IO;

namespace ImgView.Core;

/// <summary>Which formats this build can open (and save).</summary>
internal static class SupportedFormats
{
    // Stable .NET/WIC codecs shipped with the runtime.
    private static readonly string[] Native =
    {
        ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".dib",
        ".gif", ".tif", ".tiff", ".ico", ".jxr", ".wdp", ".hdp", ".dds",
    };

    // Extended codecs selected at runtime.
    private static readonly string[] Extended =
    {
        ".webp", ".heic", ".heif", ".hif", ".avif", ".avifs",
        ".cr2", ".cr3", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".dng",
        ".raf", ".rw2", ".orf", ".pef", ".raw", ".3fr", ".erf", ".kdc", ".mrw", ".x3f",
    };

    /// <summary>
    /// RawExt repeats the RAW entries from Extended. A new RAW type has to be added to both lists
    /// to be recognised as an image and as RAW.
    /// </summary>
    internal static readonly string[] RawExt =
    {
        ".cr2", ".cr3", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".dng",
        ".raf", ".rw2", ".orf", ".pef", ".raw", ".3fr", ".erf", ".kdc", ".mrw", ".x3f",
    };
    internal static readonly string[] JpegExt = { ".jpg", ".jpeg", ".jpe", ".jfif" };
    /// <summary>
    /// These sets compare case-insensitively, so ".NEF" and ".nef" both match.
    /// </summary>
    internal static readonly HashSet<string> Raw = new(RawExt, StringComparer.OrdinalIgnoreCase);
    internal static readonly HashSet<string> Jpeg = new(JpegExt, StringComparer.OrdinalIgnoreCase);

    // Self-decoders (PsdDecoder): the app decodes these itself.
    private static readonly string[] SelfDecoded = { ".psd" };

    /// <summary>
    /// Image is filled only in the static constructor, by merging the Native, Extended and
    /// SelfDecoded lists.
    /// </summary>
    public static readonly HashSet<string> Image = new(StringComparer.OrdinalIgnoreCase);
    public static readonly HashSet<string> Archive = new(StringComparer.OrdinalIgnoreCase) { ".zip", ".cbz", ".7z", ".cb7", ".rar", ".cbr" };

    public static readonly string[] EncodeTargets = { "JPEG", "PNG", "BMP", "TIFF", "GIF" };

    static SupportedFormats()
    {
        foreach (var x in Native) Image.Add(x);
        foreach (var x in Extended) Image.Add(x);
        foreach (var x in SelfDecoded) Image.Add(x);
    }

    /// <summary>
    /// Path.GetExtension includes the leading dot, which matches the stored entries. A path with no
    /// extension yields an empty string that matches nothing.
    /// </summary>
    public static bool IsImage(string path) => Image.Contains(Path.GetExtension(path));

    public static bool IsArchive(string path) => Archive.Contains(Path.GetExtension(path));

    /// <summary>
    /// True only for this build's extended additions (<see cref="Extended"/>:
    /// .webp/.heic/.heif/.hif/.avif/RAW — not the native .jpg/.png, not the self-decoded PSD).
    /// Case-insensitive.
    /// </summary>
    public static bool IsExtendedFormat(string path)
        => Array.IndexOf(Extended, Path.GetExtension(path).ToLowerInvariant()) >= 0;

    public static bool IsRaw(string path) => Raw.Contains(Path.GetExtension(path));

    public static bool IsJpeg(string path) => Jpeg.Contains(Path.GetExtension(path));
}

/// <summary>Pure thumb-strip math: gauge fraction, visible-range + margin for lazy strip
/// materialization, centering offset, and the far-outside-the-margin-band release rule for
/// realized items.</summary>
internal static class ThumbStrip
{
    public static double GaugeFraction(int index, int count)
        => count <= 0 ? 0 : Math.Clamp((index + 1.0) / count, 0, 1);

    /// <summary>Index range whose cells intersect [offset, offset+viewportWidth], widened by
    /// <paramref name="margin"/> items on each side, clamped to [0, count-1]. Inclusive of a
    /// cell that only barely touches the viewport edge — over-inclusive is safe (an extra
    /// item materialized a frame early), under-inclusive would flash an unrealized cell.
    /// Degenerate inputs (count/pitch ≤ 0, non-finite pitch) yield (0, −1); non-finite
    /// offsets and negative viewports are treated as 0.</summary>
    public static (int first, int last) VisibleRange(double offset, double viewportWidth,
                                                     double pitch, int count, int margin = 0)
    {
        if (count <= 0 || !double.IsFinite(pitch) || pitch <= 0) return (0, -1);
        if (!double.IsFinite(offset)) offset = 0;
        if (!double.IsFinite(viewportWidth) || viewportWidth < 0) viewportWidth = 0;
        if (margin < 0) margin = 0;
        var first = (int)Math.Floor(offset / pitch) - margin;
        // Floor of the right edge includes a cell that only touches the viewport. For example,
        // offset 0, width 300 and pitch 100 gives last 3.
        var last = (int)Math.Floor((offset + viewportWidth) / pitch) + margin;
        return (Math.Clamp(first, 0, count - 1), Math.Clamp(last, 0, count - 1));
    }

    /// <summary>Horizontal scroll offset that centers cell <paramref name="index"/> in a
    /// viewport: pitch*index + pitch/2 - viewportWidth/2, clamped to
    /// [0, max(0, pitch*count - viewportWidth)].</summary>
    public static double CenterOffset(int index, double pitch, double viewportWidth, int count)
    {
        if (count <= 0 || !double.IsFinite(pitch) || pitch <= 0) return 0;
        if (!double.IsFinite(viewportWidth) || viewportWidth < 0) viewportWidth = 0;
        index = Math.Clamp(index, 0, count - 1);
        // The scroll limit is the content width minus the viewport. If the content is narrower
        // than the viewport, the limit is 0 and the offset pins to 0.
        var max = Math.Max(0, pitch * count - viewportWidth);
        return Math.Clamp(index * pitch + pitch / 2 - viewportWidth / 2, 0, max);
    }

    /// <summary>True once <paramref name="index"/> is strictly beyond the keep band
    /// [first-keep, last+keep] — i.e. releasing it is safe and bounded:
    /// realized items stay O(viewport), not O(count). A last less than first (no usable
    /// visible range) always releases.</summary>
    public static bool ShouldUnload(int index, int first, int last, int keep)
    {
        if (last < first) return true;
        if (keep < 0) keep = 0;
        // For example, with first 10, last 20 and keep 5, indices 5 through 25 are kept and 4 or
        // 26 are released.
        return index < first - keep || index > last + keep;
    }
}
