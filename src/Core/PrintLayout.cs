namespace ImgView.Core;

/// <summary>Page coordinate-space math for printing. Pure (no WPF/PrintQueue types) so it is
/// unit-testable; the printing code translates these values onto the real printer.
/// All values are in device-independent units (96 per inch, upper-left origin).
/// </summary>
public static class PrintLayout
{
    /// <summary>Fallback inset (dip, not millimetres) when the printer reports no usable
    /// imageable area.</summary>
    public const double FallbackMarginDip = 24;

    /// <summary>
    /// NaN fails the v &gt; 0 test already; the explicit IsNaN check only restates that case.
    /// </summary>
    private static bool IsPositiveFinite(double v) => v > 0 && !double.IsInfinity(v) && !double.IsNaN(v);
    private static double Finite(double v) => double.IsNaN(v) || double.IsInfinity(v) ? 0 : v;

    /// <summary>Converts an image's pixel size to its natural printed size in device-independent
    /// units (96 per logical inch). <paramref name="dpiX"/>/<paramref name="dpiY"/> use the 96
    /// default where the reported value is non-positive or non-finite.</summary>
    public static (double W, double H) NaturalSizeDip(int pixelW, int pixelH, double dpiX, double dpiY)
    {
        var dx = IsPositiveFinite(dpiX) ? dpiX : 96.0;
        var dy = IsPositiveFinite(dpiY) ? dpiY : 96.0;
        // For example, 300 px at 300 dpi gives 96 dip, which is one inch.
        var wDip = pixelW * 96.0 / dx;
        var hDip = pixelH * 96.0 / dy;
        // Overflow or a tiny dpi can make the result infinite, and zero pixels make it zero. In
        // either case the raw pixel size is used instead.
        if (!IsPositiveFinite(wDip) || !IsPositiveFinite(hDip)) { wDip = pixelW; hDip = pixelH; }
        return (wDip, hDip);
    }

    /// <summary>Chooses the printable area. The imageable extent/origin are used as-is when the
    /// extent is valid (a non-finite origin becomes 0). Falls back to the full page inset by
    /// <see cref="FallbackMarginDip"/> if the extent is invalid, or the raw page size if that
    /// would be empty too.</summary>
    public static (double X, double Y, double W, double H) ChooseArea(
        double printableW, double printableH,
        double imageableExtentW, double imageableExtentH,
        double imageableOriginW, double imageableOriginH)
    {
        // A valid imageable extent takes priority over the page size, even when its origin has to
        // be coerced to 0.
        if (IsPositiveFinite(imageableExtentW) && IsPositiveFinite(imageableExtentH))
            return (Finite(imageableOriginW), Finite(imageableOriginH), imageableExtentW, imageableExtentH);
        // The inset is applied only if both sides stay positive. For example, a 40-dip-wide page
        // would shrink below zero with 24 on each side, so it falls through to the raw page.
        if (IsPositiveFinite(printableW) && IsPositiveFinite(printableH)
            && printableW > 2 * FallbackMarginDip && printableH > 2 * FallbackMarginDip)
            return (FallbackMarginDip, FallbackMarginDip,
                    printableW - 2 * FallbackMarginDip, printableH - 2 * FallbackMarginDip);
        var wSafe = IsPositiveFinite(printableW) ? printableW : 0;
        var hSafe = IsPositiveFinite(printableH) ? printableH : 0;
        return (0, 0, wSafe, hSafe);
    }

    /// <summary>A rectangle inside the page, relative to the page origin.</summary>
    public readonly struct Placement
    {
        public Placement(double x, double y, double width, double height)
        { X = x; Y = y; Width = width; Height = height; }
        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }

    /// <summary>Aspect-preserving placement of an image of size (<paramref name="imgW"/>,
    /// <paramref name="imgH"/>), centered in the area at (<paramref name="originX"/>,
    /// <paramref name="originY"/>) with size <paramref name="areaW"/> × <paramref name="areaH"/>.
    /// Never exceeds the area (callers cap <paramref name="imgW"/>/<paramref name="imgH"/>
    /// at the natural size first when not growing an undersized image is desired).</summary>
    public static Placement Fit(double imgW, double imgH,
                                double areaW, double areaH, double originX = 0,
                                double originY = 0)
    {
        if (!IsPositiveFinite(imgW) || !IsPositiveFinite(imgH)
            || !IsPositiveFinite(areaW) || !IsPositiveFinite(areaH))
            return new Placement(originX, originY, 0, 0);
        // The smaller ratio wins, so both sides fit. A 200×100 image in a 100×100 area gets s =
        // 0.5, giving 100×50 centered at y offset 25.
        var s = Math.Min(areaW / imgW, areaH / imgH);
        var w = imgW * s;
        var h = imgH * s;
        // The leftover space is split evenly between both edges, which is what centers the image.
        var x = originX + (areaW - w) / 2;
        var y = originY + (areaH - h) / 2;
        return new Placement(x, y, w, h);
    }
}
