/*
 * Turns a PSD byte array into one frozen 96-dpi BGRA bitmap. TryDecode wraps Decode and maps any
 * exception to null. Decode checks the fixed header, skips three length-prefixed sections and
 * reads the compression code. It then gets one byte plane per kept channel from ReadRaw or ReadRle
 * and interleaves the planes into pixels. Grayscale is copied into all three color bytes, and
 * alpha comes from the plane after the color planes or is 255.
 */
using System.Windows.Media.Imaging;

namespace ImgView.Core;

/// <summary>Composite-image (flattened) reader for Photoshop PSD: header + the embedded
/// "Image Data" section only — no layers, masks or blend modes. Covers plain grayscale/RGB
/// 8-bit PSD.</summary>
internal static class PsdDecoder
{
    public static bool IsPsd(byte[] d)
        => d.Length >= 4 && d[0] == 0x38 && d[1] == 0x42 && d[2] == 0x50 && d[3] == 0x53; // 8BPS

    public static LoadedImage? TryDecode(byte[] d)
    {
        // Reads past the array end that no explicit check catches also land here as null.
        try { return Decode(d); } catch { return null; }
    }

    private static LoadedImage? Decode(byte[] d)
    {
        // The header reads below end at byte 26, the last 16-bit read being at offset 24.
        if (!IsPsd(d) || d.Length < 26) return null;
        if (ReadBE16(d, 4) != 1) return null;                     // 1 = PSD, 2 = PSB
        int channels = ReadBE16(d, 12);
        int height = ReadBE32(d, 14), width = ReadBE32(d, 18);
        int depth = ReadBE16(d, 22), mode = ReadBE16(d, 24);
        if (depth != 8 || (mode != 1 && mode != 3)) return null;   // grayscale/RGB 8-bit only
        if (width <= 0 || height <= 0 || channels < 1) return null;
        // The long cast keeps width * height from overflowing int before the compare; the guard
        // also keeps the later width * height * 4 below int.MaxValue.
        if ((long)width * height > 80_000_000L) return null;       // ~320 MB BGRA guard

        int p = 26;
        // Color Mode Data, Image Resources, Layer+Mask sections: skip via their length prefixes.
        for (int s = 0; s < 3; s++)
        {
            if (p + 4 > d.Length) return null;
            int len = ReadBE32(d, p);
            // A length with its top bit set reads as negative and is rejected; the long sum stops
            // p + 4 + len from wrapping.
            if (len < 0 || p + 4 + (long)len > d.Length) return null;
            p += 4 + len;
        }
        if (p + 2 > d.Length) return null;
        int compression = ReadBE16(d, p);
        p += 2;

        int rgb = mode == 3 ? 3 : 1;
        // Only one extra channel is used as alpha. An RGB file with 5 channels gives hasAlpha true
        // and planeCount 4, and the fifth channel is ignored.
        bool hasAlpha = channels > rgb;
        int planeCount = rgb + (hasAlpha ? 1 : 0);
        var plane = compression switch
        {
            0 => ReadRaw(d, p, width, height, planeCount),
            1 => ReadRle(d, p, width, height, channels, planeCount),
            _ => null,
        };
        if (plane == null) return null;

        var pixels = new byte[width * height * 4];
        for (int i = 0; i < width * height; i++)
        {
            byte r, g, b;
            if (mode == 3) { r = plane[0][i]; g = plane[1][i]; b = plane[2][i]; }
            else { byte v = plane[0][i]; r = g = b = v; }
            int o = i * 4;
            // Bytes go in B, G, R, A order to match the Bgra32 format passed below.
            pixels[o] = b; pixels[o + 1] = g; pixels[o + 2] = r;
            pixels[o + 3] = hasAlpha ? plane[rgb][i] : (byte)255;
        }
        var frame = BitmapSource.Create(width, height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
        // A frozen bitmap can be used from threads other than the one that decoded it.
        frame.Freeze();
        return new LoadedImage { Frames = new[] { frame }, DelaysMs = null, PixelWidth = width, PixelHeight = height, Codec = "Photoshop PSD" };
    }

    private static byte[][]? ReadRaw(byte[] d, int p, int w, int h, int planeCount)
    {
        // Raw data stores each channel as one whole plane after another, so only the first
        // planeCount planes are copied.
        int plen = w * h;
        var planes = new byte[planeCount][];
        for (int ch = 0; ch < planeCount; ch++)
        {
            if (p + plen > d.Length) return null;
            planes[ch] = new byte[plen];
            Array.Copy(d, p, planes[ch], 0, plen);
            p += plen;
        }
        return planes;
    }

    /// <summary>RLE: a byte count per scanline for every channel (channels × height), then
    /// PackBits rows. Only the first <paramref name="planeCount"/> channels are decoded; the
    /// bytes of later channels are skipped but still consumed.</summary>
    private static byte[][]? ReadRle(byte[] d, int p, int w, int h, int channels, int planeCount)
    {
        int lenTable = channels * h * 2;
        if (p + lenTable > d.Length) return null;
        var rowLens = new int[channels * h];
        for (int i = 0; i < rowLens.Length; i++) rowLens[i] = ReadBE16(d, p + i * 2);
        p += lenTable;

        var planes = new byte[planeCount][];
        for (int ch = 0; ch < channels; ch++)
        {
            bool keep = ch < planeCount;
            var plane = keep ? new byte[w * h] : null;
            for (int y = 0; y < h; y++)
            {
                int srcLen = rowLens[ch * h + y];
                if (p + srcLen > d.Length) return null;
                // UnpackBits writes at most w bytes, so a corrupt row cannot spill into the next
                // row. A short row leaves its tail zero.
                if (keep) UnpackBits(d, p, srcLen, plane!, y * w, w);
                p += srcLen;
            }
            if (keep) planes[ch] = plane!;
        }
        return planes;
    }

    private static void UnpackBits(byte[] src, int srcOff, int srcLen, byte[] dst, int dstOff, int w)
    {
        int i = srcOff, end = srcOff + srcLen, o = dstOff, oend = dstOff + w;
        while (i < end && o < oend)
        {
            // For example, 0x02 gives n = 2 and copies the next 3 bytes. 0xFE gives n = -2 and
            // repeats the next byte 3 times. 0x80 (-128) writes nothing.
            sbyte n = (sbyte)src[i++];
            if (n >= 0)                                             // literal run n+1
            {
                int c = n + 1;
                while (c-- > 0 && i < end && o < oend) dst[o++] = src[i++];
            }
            else if (n != -128)                                     // repeated byte -n+1 times
            {
                int c = -n + 1;
                if (i >= end) break;
                byte b = src[i++];
                while (c-- > 0 && o < oend) dst[o++] = b;
            }
        }
    }

    /// <summary>
    /// Both read big-endian. ReadBE16 yields 0 to 65535, while ReadBE32 can be negative.
    /// </summary>
    private static int ReadBE32(byte[] d, int p) => (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];
    private static int ReadBE16(byte[] d, int p) => (d[p] << 8) | d[p + 1];
}
