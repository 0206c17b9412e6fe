using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImgView.Core;

internal static class ImageLoader
{
    // Cap for the in-memory CPU copies of an animation (all frames decoded to BGRA32).
    // Overlarge GIFs fall back to showing only the first frame.
    private const long MaxAnimationBytes = 1000L * 1000 * 1000; // 1 GB — beyond this, only frame 1 is kept

    /// <summary>
    /// Buffers the whole file once so every decoder below reads from the same bytes; the stream
    /// returned by open is disposed before decoding starts.
    /// </summary>
    public static LoadedImage Load(Func<Stream> open, bool firstFrameOnly = false)
    {
        byte[] bytes;
        using (var s = open())
        {
            // A seekable stream with a known length is read straight into an exact-size array;
            // zero-length or non-seekable streams take the MemoryStream copy path instead.
            if (s.CanSeek && s.Length > 0)
            {
                bytes = new byte[s.Length];
                s.ReadExactly(bytes);
            }
            else
            {
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                bytes = ms.ToArray();
            }
        }

        // APNG and PSD are checked before the generic decoder, and a null result from either falls
        // through to the generic decoder. APNG is skipped when only the first frame is wanted.
        if (!firstFrameOnly && ApngDecoder.IsApng(bytes))
        {
            var apng = ApngDecoder.TryDecode(bytes);
            if (apng != null) return apng;
        }
        if (PsdDecoder.IsPsd(bytes))
        {
            var psd = PsdDecoder.TryDecode(bytes);
            if (psd != null) return psd;
        }

        using var ms2 = new MemoryStream(bytes, false);

        // OnLoad decodes eagerly, so the frames stay usable after ms2 is disposed when this method
        // returns.
        var decoder = BitmapDecoder.Create(ms2, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        string? codec = TryGet(() => decoder.CodecInfo?.FriendlyName);

        // Multi-frame GIFs are composited manually from the decoder's frames so
        // that frame offsets and disposal are handled explicitly.
        if (!firstFrameOnly && decoder is GifBitmapDecoder && decoder.Frames.Count > 1)
            return LoadAnimatedGif(decoder, codec);
        // TIFF pages become static frames with no delays, not an animation.
        if (!firstFrameOnly && decoder is TiffBitmapDecoder && decoder.Frames.Count > 1)
            return LoadMultiPage(decoder, codec);
        // Generic animated WebP. ICO/CUR are directory formats but not multi-page
        // inputs; their decoder frames are independent image-size choices.
        if (!firstFrameOnly && decoder is not IconBitmapDecoder && decoder.Frames.Count > 1)
        {
            var animated = TryLoadGenericAnimated(decoder, codec);
            if (animated != null) return animated;
        }

        // Single-frame images land here, and so do multi-frame inputs when firstFrameOnly is set,
        // ICO/CUR files, and generic animations that kept fewer than two frames.
        var frame = decoder.Frames[0];
        var bmp = ApplyOrientation(frame);
        var exif = TryGet(() => ExifReader.Read(frame));
        return new LoadedImage
        {
            Frames = [bmp],
            DelaysMs = null,
            PixelWidth = bmp.PixelWidth,
            PixelHeight = bmp.PixelHeight,
            Codec = codec,
            Exif = exif,
        };
    }

    /// <summary>
    /// Bakes the EXIF orientation (System.Photo.Orientation) into pixels.
    /// Orientation values 2, 4, 5 and 7 also include mirroring, which is
    /// applied after the rotation.
    /// </summary>
    internal static BitmapSource ApplyOrientation(BitmapFrame frame)
    {
        // Missing or unconvertible orientation metadata counts as 1, meaning no transform.
        var orientation = 1;
        if (frame.Metadata is BitmapMetadata md &&
            TryGet(() => md.GetQuery("System.Photo.Orientation")) is object o)
        {
            try { orientation = System.Convert.ToInt32(o); } catch { /* keep default */ }
        }

        // Example: orientation 5 rotates 90 degrees and then mirrors; orientation 2 only mirrors.
        var angle = orientation switch
        {
            3 or 4 => 180,
            5 or 6 => 90,
            7 or 8 => 270,
            _ => 0,
        };
        var mirrorHorizontal = orientation is 2 or 4 or 5 or 7;
        if (angle == 0 && !mirrorHorizontal)
            return CreateDetachedBitmap(frame);

        // Detach from the decoder before transforming.
        var bitmap = CreateDetachedBitmap(frame);

        // The rotation is applied before the mirror, so reordering these blocks changes the result
        // for orientations 5 and 7.
        if (angle != 0)
        {
            var rotated = new TransformedBitmap(bitmap, new RotateTransform(angle));
            rotated.Freeze();
            bitmap = rotated;
        }
        if (mirrorHorizontal)
        {
            var mirrored = new TransformedBitmap(bitmap, new ScaleTransform(-1, 1));
            mirrored.Freeze();
            bitmap = mirrored;
        }
        return bitmap;
    }

    /// <summary>
    /// Copies the pixels into a frozen CachedBitmap so the result no longer depends on the decoder
    /// and can be used from other threads.
    /// </summary>
    private static BitmapSource CreateDetachedBitmap(BitmapSource source)
    {
        var detached = new CachedBitmap(source, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        detached.Freeze();
        return detached;
    }

    private static LoadedImage LoadMultiPage(BitmapDecoder decoder, string? codec)
    {
        var frames = new BitmapSource[decoder.Frames.Count];
        for (var i = 0; i < decoder.Frames.Count; i++)
            frames[i] = ApplyOrientation(decoder.Frames[i]);
        var exif = TryGet(() => ExifReader.Read(decoder.Frames[0]));
        return new LoadedImage
        {
            Frames = frames,
            DelaysMs = null, // static pages
            PixelWidth = frames[0].PixelWidth,
            PixelHeight = frames[0].PixelHeight,
            Codec = codec,
            Exif = exif,
        };
    }

    /// <summary>
    /// Generic animated-image loading. Frames that differ in size from the
    /// first frame are skipped; if fewer than 2 uniform frames remain,
    /// returns null and the caller falls back to the first frame.
    /// </summary>
    private static LoadedImage? TryLoadGenericAnimated(BitmapDecoder decoder, string? codec)
    {
        // Raw frame sizes are compared with the raw first frame, before any rotation.
        var first = ApplyOrientation(decoder.Frames[0]);
        var frames = new List<BitmapSource> { first };
        var delays = new List<int> { ReadFrameDelay(decoder.Frames[0]) };
        for (var i = 1; i < decoder.Frames.Count; i++)
        {
            var f = decoder.Frames[i];
            if (f.PixelWidth != decoder.Frames[0].PixelWidth || f.PixelHeight != decoder.Frames[0].PixelHeight)
                continue;
            frames.Add(ApplyOrientation(f));
            delays.Add(ReadFrameDelay(f));
        }
        if (frames.Count < 2) return null;
        return new LoadedImage
        {
            Frames = frames.ToArray(),
            DelaysMs = delays.ToArray(),
            PixelWidth = first.PixelWidth,
            PixelHeight = first.PixelHeight,
            Codec = codec,
        };
    }

    /// <summary>
    /// Returns the first positive delay found; when none is found the default is 100 ms.
    /// </summary>
    private static int ReadFrameDelay(BitmapFrame frame)
    {
        if (frame.Metadata is BitmapMetadata md)
        {
            // /grctlext/Delay is in hundredths of a second; the others are taken as ms.
            foreach (var query in new[] { "/grctlext/Delay", "/imgdesc/Delay", "/anmf/Delay" })
            {
                int v = ReadInt(md, query);
                // Example: a GIF delay of 5 means 5 hundredths of a second, so 50 ms.
                if (v > 0) return query == "/grctlext/Delay" ? v * 10 : v;
            }
        }
        return 100;
    }

    /// <summary>
    /// Composites the GIF's frames onto a canvas of the logical screen size,
    /// honoring each frame's offset and its disposal method
    /// (2 = clear the rect to transparent, 3 = restore the previous canvas).
    /// </summary>
    private static LoadedImage LoadAnimatedGif(BitmapDecoder decoder, string? codec)
    {
        int screenW = 0, screenH = 0;
        if (decoder.Metadata is BitmapMetadata dm)
        {
            screenW = ReadInt(dm, "/logscrdesc/Width");
            screenH = ReadInt(dm, "/logscrdesc/Height");
        }
        // If the logical screen size is missing or not positive, the size of the first frame is
        // used.
        if (screenW <= 0 || screenH <= 0)
        {
            screenW = decoder.Frames[0].PixelWidth;
            screenH = decoder.Frames[0].PixelHeight;
        }

        // Guard absurd sizes / memory.
        long sourceBytes = 0;
        foreach (var f in decoder.Frames)
            sourceBytes += (long)f.PixelWidth * f.PixelHeight * 4;
        // Example: a 2000x2000 canvas is 16 MB per frame, so about 63 frames exceed the 1 GB cap
        // and only the first frame is shown.
        if ((long)screenW * screenH > 80_000_000 ||
            (long)screenW * screenH * 4 * decoder.Frames.Count > MaxAnimationBytes ||
            sourceBytes > MaxAnimationBytes)
        {
            var b0 = ApplyOrientation(decoder.Frames[0]);
            return new LoadedImage
            {
                Frames = [b0],
                DelaysMs = null,
                PixelWidth = b0.PixelWidth,
                PixelHeight = b0.PixelHeight,
                Codec = codec,
            };
        }

        // The stride is 4 bytes per pixel in BGRA32 with no padding; stride * screenH stays within
        // int because the pixel count is capped at 80 million above.
        int stride = screenW * 4;
        var canvas = new byte[stride * screenH];
        byte[]? backup = null;

        var composited = new List<BitmapSource>(decoder.Frames.Count);
        var delays = new List<int>(decoder.Frames.Count);

        foreach (var frame in decoder.Frames)
        {
            int left = 0, top = 0, delay = 0, disposal = 0;
            if (frame.Metadata is BitmapMetadata fm)
            {
                left = ReadInt(fm, "/imgdesc/Left");
                top = ReadInt(fm, "/imgdesc/Top");
                delay = ReadInt(fm, "/grctlext/Delay");
                disposal = ReadInt(fm, "/grctlext/Disposal");
            }
            int fw = frame.PixelWidth, fh = frame.PixelHeight;

            // The backup must be taken before this frame is drawn, because disposal 3 restores the
            // canvas as it was before the frame.
            if (disposal == 3) // restore to previous
                backup = (byte[])canvas.Clone();

            var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            bgra.Freeze();
            var px = new byte[fw * fh * 4];
            bgra.CopyPixels(px, fw * 4, 0);

            // Copy the frame's non-transparent pixels raw; fully transparent
            // pixels leave the canvas unchanged.
            for (int y = 0; y < fh; y++)
            {
                int cy = top + y;
                if (cy < 0 || cy >= screenH) continue;
                for (int x = 0; x < fw; x++)
                {
                    int cx = left + x;
                    if (cx < 0 || cx >= screenW) continue;
                    int s = (y * fw + x) * 4;
                    // Only fully transparent pixels are skipped; partially transparent ones
                    // overwrite the canvas without blending.
                    if (px[s + 3] == 0) continue;
                    int d = cy * stride + cx * 4;
                    canvas[d + 0] = px[s + 0];
                    canvas[d + 1] = px[s + 1];
                    canvas[d + 2] = px[s + 2];
                    canvas[d + 3] = px[s + 3];
                }
            }

            // Each snapshot gets its own copy of the canvas, because later frames keep changing
            // the canvas array.
            var snap = BitmapSource.Create(screenW, screenH, 96, 96, PixelFormats.Bgra32, null, (byte[])canvas.Clone(), stride);
            snap.Freeze();
            composited.Add(snap);
            // A delay of 0 or less becomes 100 ms; otherwise hundredths of a second are turned
            // into ms.
            delays.Add(delay <= 0 ? 100 : delay * 10);

            // Disposal is applied after the snapshot, so it only affects the frames that follow.
            if (disposal == 2) // restore to background: clear the rect
            {
                for (int y = 0; y < fh; y++)
                {
                    int cy = top + y;
                    if (cy < 0 || cy >= screenH) continue;
                    for (int x = 0; x < fw; x++)
                    {
                        int cx = left + x;
                        if (cx < 0 || cx >= screenW) continue;
                        int di = cy * stride + cx * 4;
                        canvas[di] = canvas[di + 1] = canvas[di + 2] = canvas[di + 3] = 0;
                    }
                }
            }
            else if (disposal == 3 && backup != null)
            {
                System.Array.Copy(backup, canvas, canvas.Length);
            }
        }

        return new LoadedImage
        {
            Frames = [.. composited],
            DelaysMs = [.. delays],
            PixelWidth = screenW,
            PixelHeight = screenH,
            Codec = codec,
        };
    }

    /// <summary>
    /// Any missing, null or unconvertible value reads as 0, and callers treat 0 as "not set".
    /// </summary>
    private static int ReadInt(BitmapMetadata m, string query)
    {
        try
        {
            var v = m.GetQuery(query);
            return v == null ? 0 : System.Convert.ToInt32(v);
        }
        catch { return 0; }
    }

    private static T? TryGet<T>(Func<T?> f)
    {
        try { return f(); } catch { return default; }
    }
}
