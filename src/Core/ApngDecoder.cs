/*
 * Turns an animated PNG byte array into a set of full-canvas frames with per-frame delays, or into
 * null when the data is not a usable animation. Chunks walks the raw chunk list, and Decode
 * collects IHDR, PLTE and tRNS plus one FrameDef per fcTL with the IDAT/fdAT payload ranges that
 * follow it. Decode then checks sizes against memory limits. BuildFramePng rebuilds each frame as
 * a standalone PNG, WPF decodes it to BGRA, and it is composited onto one shared canvas whose
 * state carries disposal effects from frame to frame. TryDecode wraps Decode so that any exception
 * becomes null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImgView.Core;

/// <summary>
/// Декодер APNG (анимированный PNG, формат Mozilla/Chromium). WPF штатно отдаёт
/// APNG только первый кадр, поэтому покадровый разбор (acTL/fcTL/fdAT) и
/// композитинг по схеме disposal/blend — наш.
/// Это НЕ GIF-анимация. Любая сбойная структура → null: PNG просто покажется
/// как обычный (первый кадр).
/// </summary>
static class ApngDecoder
{
    /// <summary>
    /// IsApng compares the first eight bytes of the input against these, and BuildFramePng writes
    /// them at the start of every rebuilt frame.
    /// </summary>
    static readonly byte[] Sig = { 137, 80, 78, 71, 13, 10, 26, 10 };

    // Страховка от декомпрессионной бомбы: все декодированные кадры канвы
    // в RAM вместе не больше ~1 ГБ.
    const long MaxAnimationBytes = 1_000_000_000; // ~1 ГБ декодированных кадров

    /// <summary>
    /// True only when the signature matches and an acTL chunk appears before IEND, or before the
    /// chunk walk stops on a truncated chunk; no frame data is checked here.
    /// </summary>
    public static bool IsApng(byte[] d)
    {
        if (d.Length < 8)
            return false;
        for (int i = 0; i < 8; i++)
            if (d[i] != Sig[i])
                return false;
        foreach (var c in Chunks(d))
            if (c.Type == "acTL")
                return true;
        return false;
    }

    /// <summary>
    /// Any exception from parsing or from WPF decoding becomes null, as does every rejection inside
    /// Decode.
    /// </summary>
    public static LoadedImage? TryDecode(byte[] d)
    {
        try
        {
            return Decode(d);
        }
        catch
        {
            return null; // обычный статичный/первый кадр — отработает штатный путь
        }
    }

    // ---------------------------------------------------------------- чанки

    readonly struct Chunk
    {
        public string Type { get; }
        public int DataOffset { get; } // начало содержимого
        public int Length { get; }
        public Chunk(string type, int dataOffset, int length)
        { Type = type; DataOffset = dataOffset; Length = length; }
        public int Start => DataOffset - 8; // начало заголовка length+type
    }

    /// <summary>
    /// Lazily yields chunks in file order and stops at IEND or at the first chunk whose declared
    /// length is negative or runs past the end of the array; chunk CRCs are not read.
    /// </summary>
    static IEnumerable<Chunk> Chunks(byte[] d)
    {
        // Skip the 8-byte signature.
        int p = 8;
        while (p + 8 <= d.Length)
        {
            int len = ReadBE32(d, p);
            // ReadBE32 returns int, so a length with the top bit set comes out negative; the sum
            // is done in long so that a huge length cannot wrap around the bounds check.
            if (len < 0 || p + 12L + len > d.Length)
                yield break;
            string type = $"{(char)d[p + 4]}{(char)d[p + 5]}{(char)d[p + 6]}{(char)d[p + 7]}";
            yield return new Chunk(type, p + 8, len);
            if (type == "IEND")
                yield break;
            // Advance past the length, type and CRC fields (4 + 4 + 4 = 12) plus the data; e.g. a
            // 13-byte IHDR at p = 8 moves p to 33.
            p += 12 + len;
        }
    }

    // ---------------------------------------------------------------- разбор

    sealed class FrameDef
    {
        /// <summary>
        /// Position and size on the canvas, the delay already converted to milliseconds, and the
        /// raw dispose and blend bytes from fcTL.
        /// </summary>
        public int X, Y, W, H, DelayMs, Dispose, Blend;
        /// <summary>
        /// Offset/length pairs into the source array for each compressed segment of this frame, in
        /// file order; BuildFramePng concatenates them into one IDAT.
        /// </summary>
        public readonly List<(int Off, int Len)> Data = new();
    }

    static LoadedImage? Decode(byte[] d)
    {
        int ihdr = -1;
        (int Off, int Len) plte = (-1, 0);
        (int Off, int Len) trns = (-1, 0);
        var frameDefs = new List<FrameDef>();
        FrameDef? cur = null;
        bool afterFctl = false;

        foreach (var c in Chunks(d))
        {
            switch (c.Type)
            {
                case "IHDR":
                    ihdr = c.DataOffset;
                    break;
                case "PLTE":
                    // Start and Length + 12 cover the whole chunk, including its length, type and
                    // CRC, so BuildFramePng can copy it verbatim.
                    plte = (c.Start, c.Length + 12);
                    break;
                case "tRNS":
                    trns = (c.Start, c.Length + 12);
                    break;
                case "fcTL":
                {
                    // A new fcTL closes the previous frame; the last frame is added after the
                    // loop.
                    if (cur != null)
                        frameDefs.Add(cur);
                    // fcTL layout: a sequence number at +0 (not read), then width, height, x and y
                    // as 32-bit values, the delay numerator and denominator as 16-bit values, and
                    // the dispose and blend bytes at +24 and +25.
                    int o = c.DataOffset;
                    cur = new FrameDef
                    {
                        W = ReadBE32(d, o + 4),
                        H = ReadBE32(d, o + 8),
                        X = ReadBE32(d, o + 12),
                        Y = ReadBE32(d, o + 16),
                        DelayMs = DelayToMs(ReadBE16(d, o + 20), ReadBE16(d, o + 22)),
                        Dispose = d[o + 24],
                        Blend = d[o + 25]
                    };
                    afterFctl = true;
                    break;
                }
                case "IDAT":
                    // IDAT входит в анимацию, только если перед ним уже был fcTL;
                    // иначе он — лишь статичная картинка по умолчанию
                    if (afterFctl && cur != null)
                        cur.Data.Add((c.DataOffset, c.Length));
                    break;
                case "fdAT":
                    // fdAT = seq u32 + данные IDAT в том же контейнере
                    if (cur != null && c.Length >= 4)
                        cur.Data.Add((c.DataOffset + 4, c.Length - 4));
                    break;
            }
        }
        if (cur != null)
            frameDefs.Add(cur);

        // Fewer than two frame definitions leave nothing to animate, so the caller falls back to
        // the still-image path.
        if (ihdr < 0 || frameDefs.Count < 2)
            return null; // статичный PNG или только дефолтный кадр без анимации
        int cw = ReadBE32(d, ihdr), ch = ReadBE32(d, ihdr + 4);

        // Санитарная проверка: размеры положительные, кадры в рамках канвы
        if (cw <= 0 || ch <= 0)
            return null;
        // Лимиты: не даём заголовку с огромными размерами выделить гигантскую канву
        // и не раздуваем память декодированными кадрами.
        if ((long)cw * ch > 80_000_000L)
            return null; // > ~80 Мпикс на канву
        // Every frame keeps a full cw*ch*4 bitmap; e.g. a 1000x1000 canvas uses 4 MB per frame, so
        // 251 or more frames exceed the limit.
        if ((long)cw * ch * 4 * frameDefs.Count > MaxAnimationBytes)
            return null;
        foreach (var f in frameDefs)
            if (f.W <= 0 || f.H <= 0 || f.X < 0 || f.Y < 0 ||
                (long)f.X + f.W > cw || (long)f.Y + f.H > ch)
                return null;

        int stride = cw * 4;
        var canvas = new byte[stride * ch];
        // Canvas snapshot taken before a frame with dispose op 2 is drawn, and restored after that
        // frame is captured.
        byte[]? previous = null;
        var frames = new List<BitmapSource>(frameDefs.Count);
        var delays = new List<int>(frameDefs.Count);

        foreach (var f in frameDefs)
        {
            if (f.Data.Count == 0)
                continue; // кадр без данных — пропуск без изменения канвы
            byte[] png = BuildFramePng(d, ihdr, plte, trns, f);
            DecodeBgra(png, out int fw, out int fh, out byte[] fpx);

            // The snapshot must come before compositing so that op 2 returns the canvas to its
            // state before this frame.
            if (f.Dispose == 2)
                previous = (byte[])canvas.Clone();

            Composite(canvas, cw, ch, fpx, fw, fh, f.X, f.Y, f.Blend);

            // The canvas keeps changing, so each frame gets its own copy; Freeze lets the bitmap
            // be used from other threads.
            var bmp = BitmapSource.Create(cw, ch, 96, 96, PixelFormats.Bgra32,
                null, (byte[])canvas.Clone(), stride);
            bmp.Freeze();
            frames.Add(bmp);
            delays.Add(f.DelayMs);

            // Disposal runs after the frame is captured, so it only changes what the next frame is
            // drawn over; any other dispose value leaves the canvas as it is.
            switch (f.Dispose)
            {
                case 1: // background
                    // Clears to transparent black an area the size of the decoded frame, which
                    // matches the fcTL width and height because BuildFramePng wrote those into
                    // IHDR.
                    ClearRegion(canvas, cw, ch, fw, fh, f.X, f.Y);
                    break;
                case 2: // previous
                    if (previous != null)
                        Array.Copy(previous, canvas, canvas.Length);
                    break;
            }
        }

        // Skipping frames that have no data can leave fewer than two, which again is not an
        // animation.
        if (frames.Count < 2)
            return null;

        return new LoadedImage
        {
            Frames = frames.ToArray(),
            DelaysMs = delays.ToArray(),
            PixelWidth = cw,
            PixelHeight = ch,
            Codec = "APNG"
        };
    }

    // кадр в самостоятельный PNG: IHDR кадра + общие PLTE/tRNS + объединённый IDAT
    static byte[] BuildFramePng(byte[] d, int ihdr, (int Off, int Len) plte,
        (int Off, int Len) trns, FrameDef f)
    {
        using var ms = new MemoryStream();
        ms.Write(Sig, 0, 8);

        // Copies the shared 13-byte IHDR body so that bit depth, colour type and interlace stay
        // the same, then overwrites only the width and height with the frame's size.
        var ihdrData = new byte[13];
        Array.Copy(d, ihdr, ihdrData, 0, 13);
        WriteBE32ToArray(ihdrData, 0, f.W);
        WriteBE32ToArray(ihdrData, 4, f.H);
        WriteChunk(ms, "IHDR", ihdrData, 0, 13);

        if (plte.Off >= 0)
            ms.Write(d, plte.Off, plte.Len);
        if (trns.Off >= 0)
            ms.Write(d, trns.Off, trns.Len);

        // The IDAT or fdAT payloads of one frame form one continuous zlib stream, so joining them
        // into a single IDAT hands the decoder the whole stream.
        int total = 0;
        foreach (var p in f.Data)
            total += p.Len;
        var joined = new byte[total];
        int o = 0;
        foreach (var p in f.Data)
        {
            Array.Copy(d, p.Off, joined, o, p.Len);
            o += p.Len;
        }
        WriteChunk(ms, "IDAT", joined, 0, total);
        // IEND has no data, but WriteChunk still writes a CRC over the type alone.
        WriteChunk(ms, "IEND", Array.Empty<byte>(), 0, 0);
        return ms.ToArray();
    }

    static void DecodeBgra(byte[] png, out int w, out int h, out byte[] px)
    {
        using var ms = new MemoryStream(png, false);
        // OnLoad decodes all pixels before the stream is disposed at the end of the method.
        var src = new PngBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad).Frames[0];
        // Conversion to Bgra32 gives 4 bytes per pixel with straight alpha at offset 3, the layout
        // that Composite and ClearRegion index directly.
        var conv = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        conv.Freeze();
        w = conv.PixelWidth;
        h = conv.PixelHeight;
        px = new byte[w * h * 4];
        conv.CopyPixels(px, w * 4, 0);
    }

    /// <summary>
    /// Draws a frame's pixels at (ox, oy) and skips any that fall outside the canvas. Blend 0
    /// copies the source pixel, alpha included; any other value does straight-alpha source-over.
    /// </summary>
    static void Composite(byte[] canvas, int cw, int ch, byte[] fpx, int fw, int fh,
        int ox, int oy, int blend)
    {
        int stride = cw * 4;
        for (int row = 0; row < fh; row++)
        {
            int cy = oy + row;
            if (cy < 0 || cy >= ch)
                continue;
            for (int col = 0; col < fw; col++)
            {
                int cx = ox + col;
                if (cx < 0 || cx >= cw)
                    continue;
                int fi = (row * fw + col) * 4;
                int ci = cy * stride + cx * 4;
                byte sa = fpx[fi + 3];
                if (blend == 0 || sa == 255)
                {
                    canvas[ci] = fpx[fi];
                    canvas[ci + 1] = fpx[fi + 1];
                    canvas[ci + 2] = fpx[fi + 2];
                    canvas[ci + 3] = sa;
                    continue;
                }
                if (sa == 0)
                    continue; // APNG_BLEND_OP_OVER + прозрачный источник: цвет не меняется
                // source-over, сборка в долях и обратное округление
                float sA = sa / 255f;
                float dA = canvas[ci + 3] / 255f;
                // E.g. source alpha 128 over an opaque pixel: sA ≈ 0.502 and dA = 1, so outA =
                // 0.502 + 1 × 0.498 = 1. Each colour channel is then about half source and half
                // destination, and alpha becomes 255.
                float outA = sA + dA * (1 - sA);
                if (outA <= 0)
                {
                    canvas[ci] = canvas[ci + 1] = canvas[ci + 2] = canvas[ci + 3] = 0;
                    continue;
                }
                for (int c = 0; c < 3; c++)
                {
                    float res = (fpx[fi + c] * sA + canvas[ci + c] * dA * (1 - sA)) / outA;
                    canvas[ci + c] = (byte)Math.Round(res);
                }
                canvas[ci + 3] = (byte)Math.Round(outA * 255);
            }
        }
    }

    static void ClearRegion(byte[] canvas, int cw, int ch, int fw, int fh, int ox, int oy)
    {
        int stride = cw * 4;
        for (int row = 0; row < fh; row++)
        {
            int cy = oy + row;
            if (cy < 0 || cy >= ch)
                continue;
            for (int col = 0; col < fw; col++)
            {
                int cx = ox + col;
                if (cx < 0 || cx >= cw)
                    continue;
                int ci = cy * stride + cx * 4;
                canvas[ci] = canvas[ci + 1] = canvas[ci + 2] = canvas[ci + 3] = 0;
            }
        }
    }

    // знаменатель 0 = 1/100 (по спецификации APNG); нулевая задержка → 100 мс
    static int DelayToMs(int num, int den)
    {
        if (den == 0)
            den = 100;
        // Long keeps num * 1000 from overflowing; e.g. 1/30 gives 33 ms, 5/0 is read as 5/100 and
        // gives 50 ms, and a zero numerator falls back to 100 ms.
        int ms = (int)((long)num * 1000 / den);
        return ms > 0 ? ms : 100;
    }

    static int ReadBE32(byte[] d, int p) =>
        (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];

    static int ReadBE16(byte[] d, int p) => (d[p] << 8) | d[p + 1];

    static void WriteBE32ToArray(byte[] a, int p, int v)
    {
        a[p] = (byte)(v >> 24);
        a[p + 1] = (byte)(v >> 16);
        a[p + 2] = (byte)(v >> 8);
        a[p + 3] = (byte)v;
    }

    static void WriteBE32(Stream s, int v)
    {
        s.WriteByte((byte)(v >> 24));
        s.WriteByte((byte)(v >> 16));
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)v);
    }

    /// <summary>
    /// Writes the length, type, data and a CRC computed over the type and data but not the length,
    /// as PNG chunks require.
    /// </summary>
    static void WriteChunk(Stream s, string type, byte[] data, int off, int len)
    {
        WriteBE32(s, len);
        var t = new[] { (byte)type[0], (byte)type[1], (byte)type[2], (byte)type[3] };
        s.Write(t, 0, 4);
        if (len > 0)
            s.Write(data, off, len);
        // The running CRC starts at all ones, continues across the type and then the data, and is
        // inverted at the end.
        uint crc = Crc32(t, 0, 4, 0xFFFFFFFF);
        crc = Crc32(data, off, len, crc);
        WriteBE32(s, (int)(crc ^ 0xFFFFFFFF));
    }

    static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Lookup table for the CRC-32 that PNG chunks carry, with one entry per byte value.
    /// </summary>
    static uint[] BuildCrcTable()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }

    /// <summary>
    /// Processes one byte per step through the table; callers pass in the previous result to
    /// continue one CRC across several buffers.
    /// </summary>
    static uint Crc32(byte[] data, int off, int len, uint crc)
    {
        for (int i = 0; i < len; i++)
            crc = CrcTable[(crc ^ data[off + i]) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
