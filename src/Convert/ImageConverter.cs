/*
 * Converts one image file. It loads the image through ImageLoader (all frames for GIF or TIFF
 * output, otherwise only the first), resizes each frame, flattens alpha for JPEG and encodes the
 * result with a WPF encoder. ResolveOutput picks an output path that avoids the input, the other
 * batch inputs and the outputs already written in this batch. MakeUnique supplies " (n)" names
 * both there and in Convert's retry loop when a new file cannot be created. Any exception becomes
 * a failed ConvertResult, and a partly written output is deleted. Multi-frame GIFs go through
 * SaveAnimatedGif, which encodes with the WPF GIF encoder and then rewrites the bytes to add a
 * loop extension and per-frame delays.
 */
using System.IO;
using ImgView.Core;

namespace ImgView.Convert;

/// <summary>単一画像の変換。</summary>
internal static class ImageConverter
{
    /// <summary>
    /// Unknown enum values fall back to ".png", matching CreateEncoder's default encoder.
    /// </summary>
    public static string ExtensionOf(ConvertFormat f) => f switch
    {
        ConvertFormat.Jpeg => ".jpg",
        ConvertFormat.Png => ".png",
        ConvertFormat.Bmp => ".bmp",
        ConvertFormat.Tiff => ".tif",
        ConvertFormat.Gif => ".gif",
        _ => ".png",
    };

    public static ConvertResult Convert(string input, ConvertOptions o)
    {
        try
        {
            // GIF and TIFF are the only targets that receive every frame; all other formats get
            // just the first frame.
            bool animatedOut = o.Format == ConvertFormat.Gif || o.Format == ConvertFormat.Tiff;
            var img = ImageLoader.Load(
                () => new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read),
                firstFrameOnly: !animatedOut);

            int frameCount = animatedOut ? img.Frames.Length : 1;
            var frames = new System.Windows.Media.Imaging.BitmapSource[frameCount];
            for (int i = 0; i < frameCount; i++)
            {
                var f = Resize(img.Frames[i], o);
                // Alpha formats are converted to Bgr24 before JPEG encoding. The result is frozen
                // so that it can be used from the pool thread this runs on.
                if (o.Format == ConvertFormat.Jpeg && HasAlpha(f.Format))
                {
                    var conv = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                        f, System.Windows.Media.PixelFormats.Bgr24, null, 0);
                    conv.Freeze();
                    f = conv;
                }
                frames[i] = f;
            }

            // mustBeNew is true when the plain name would hit a protected path or an existing file
            // that may not be overwritten; the returned path is then already numbered.
            string output = ResolveOutput(input, o, out bool mustBeNew);
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);

            // mustBeNew のときは新規作成に限り、競合したら一意名を取り直す（最大100回）。
            FileStream fs;
            // CreateNew throws IOException if the chosen name appeared in the meantime, and the
            // loop then tries the next numbered name. After 100 retries the exception is no longer
            // caught and reaches the outer catch, failing this file. When mustBeNew is false,
            // Create overwrites the file and any IOException propagates at once.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    fs = new FileStream(output,
                        mustBeNew ? FileMode.CreateNew : FileMode.Create, FileAccess.Write);
                    break;
                }
                catch (IOException) when (mustBeNew && attempt < 100)
                {
                    output = MakeUnique(output);
                }
            }
            // complete becomes true only after the stream has been disposed without error, so a
            // failure while encoding or flushing deletes the output.
            bool complete = false;
            try
            {
                using (fs)
                {
                    // A single-frame GIF takes the plain encoder path and gets no loop extension.
                    if (o.Format == ConvertFormat.Gif && frames.Length > 1)
                    {
                        SaveAnimatedGif(frames, img.DelaysMs, fs);
                    }
                    else
                    {
                        var enc = CreateEncoder(o);
                        foreach (var fr in frames)
                            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(fr));
                        enc.Save(fs);
                    }
                }
                complete = true;
            }
            finally
            {
                if (!complete)
                {
                    // 保存途中で失敗したら半端な出力を削除する。
                    try { File.Delete(output); } catch { }
                }
            }
            // バッチ内の後続の変換が上書きしないよう、書いた出力のフルパスを記録する。
            o.BatchOutputs?.Add(Path.GetFullPath(output));
            return new ConvertResult { Input = input, Success = true, Output = output };
        }
        catch (Exception ex)
        {
            // Only the message is returned; the window adds the file name.
            return new ConvertResult { Input = input, Success = false, Error = ex.Message };
        }
    }

    /// <summary>アニメGIFを書き出す。出力後に GIF バイト列を直接加工して各フレームの遅延(ms)と無限ループを反映する。</summary>
    private static void SaveAnimatedGif(
        System.Windows.Media.Imaging.BitmapSource[] frames, int[]? delaysMs, Stream os)
    {
        // The frames are encoded into memory first, because the output is built by walking and
        // patching the finished byte array.
        var enc = new System.Windows.Media.Imaging.GifBitmapEncoder();
        foreach (var f in frames)
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(f));

        using var ms = new MemoryStream();
        enc.Save(ms);
        byte[] data = ms.ToArray();

        var delays = new int[frames.Length];   // GIF 単位: 1/100 秒
        for (int i = 0; i < frames.Length; i++)
        {
            // A missing delay defaults to 100 ms. Integer division turns 75 ms into 7 hundredths,
            // and 5 ms into 0, which is clamped up to 1.
            int d = delaysMs != null && i < delaysMs.Length ? delaysMs[i] : 100;
            delays[i] = Math.Clamp(d / 10, 1, 65535);
        }

        // 先頭(ヘッダー+論理画面記述子+グローバルパレット)はそのままコピーする。
        if (data.Length < 14 || data[0] != (byte)'G')
        {
            // Data too short or without the leading 'G' is written unchanged, with no loop or
            // delay changes.
            os.Write(data, 0, data.Length);
            return;
        }
        // In the GIF format, 13 bytes cover the 6-byte signature and the 7-byte logical screen
        // descriptor, whose packed byte is at offset 10. A table-size field of 7 adds 3 << 8 = 768
        // bytes, which is 256 colors.
        int start = 13;
        if ((data[10] & 0x80) != 0)
            start += 3 << ((data[10] & 0x07) + 1);   // グローバルカラーテーブル
        os.Write(data, 0, start);
        // NETSCAPE2.0 アプリケーション拡張 = 無限ループ
        byte[] netscape =
        {
            0x21, 0xFF, 0x0B, (byte)'N', (byte)'E', (byte)'T', (byte)'S', (byte)'C', (byte)'A',
            (byte)'P', (byte)'E', (byte)'2', (byte)'.', (byte)'0', 0x03, 0x01, 0x00, 0x00, 0x00
        };
        // Written before the first block, so it comes ahead of every frame.
        os.Write(netscape, 0, netscape.Length);

        // frame counts the image descriptors seen so far. wroteGce records whether a graphic
        // control extension already preceded the current frame.
        int pos = start;
        int frame = 0;
        bool wroteGce = false;
        while (pos < data.Length)
        {
            byte b = data[pos];
            if (b == 0x3B) break;                         // トレーラ

            if (b == 0x21 && pos + 1 < data.Length)       // 拡張ブロック
            {
                byte label = data[pos + 1];
                int extStart = pos;
                pos += 2;
                // Each sub-block is skipped using its length byte, and pos ends just past the zero
                // terminator.
                while (pos < data.Length && data[pos] != 0)
                    pos += data[pos] + 1;                 // サブブロック本体 + 長さ1バイト
                pos++;                                    // 終端の 0

                // The length check ensures indices 4 and 5 of the copy exist before they are
                // patched.
                if (label == 0xF9 && pos - extStart >= 7)
                {
                    // 既存のグラフィックコントロール拡張の遅延値を指定値で上書きする。
                    var copy = new byte[pos - extStart];
                    Array.Copy(data, extStart, copy, 0, copy.Length);
                    // Frames beyond the delay array reuse its last entry.
                    int d = delays[Math.Min(frame, delays.Length - 1)];
                    copy[4] = (byte)(d & 0xFF);           // 配列上のオフセット 4-5 = 最初のサブブロック本体の遅延（絶対オフセットではない）
                    copy[5] = (byte)((d >> 8) & 0xFF);
                    os.Write(copy, 0, copy.Length);
                    wroteGce = true;
                }
                else
                {
                    // Other extensions pass through unchanged.
                    os.Write(data, extStart, pos - extStart);  // コメント拡張等
                }
                continue;
            }

            // 0x2C is the image separator, and the descriptor needs 10 bytes to be read.
            if (b == 0x2C && pos + 10 <= data.Length)     // 画像記述子 = フレーム開始
            {
                // A frame with no graphic control extension of its own gets a new 8-byte one that
                // carries its delay.
                if (!wroteGce)
                {
                    int d = delays[Math.Min(frame, delays.Length - 1)];
                    byte[] gce = { 0x21, 0xF9, 0x04, 0x00, (byte)(d & 0xFF), (byte)((d >> 8) & 0xFF), 0x00, 0x00 };
                    os.Write(gce, 0, gce.Length);         // 無処理（透明色なし）
                }
                // Reset so that the next frame's extension is tracked separately.
                wroteGce = false;

                int imgStart = pos;
                pos += 10;   // 画像記述子 10 バイト
                // The last descriptor byte holds the local color table flag and size, which use
                // the same size formula as the global table.
                if ((data[pos - 1] & 0x80) != 0)
                    pos += 3 << ((data[pos - 1] & 0x07) + 1);       // ローカルカラーテーブル

                pos++;                                    // LZW最小コードサイズ
                while (pos < data.Length && data[pos] != 0)
                    pos += data[pos] + 1;                 // 画像データサブブロック
                pos++;                                    // 終端 0

                // Math.Min keeps the write in range if the data ends early.
                os.Write(data, imgStart, Math.Min(pos, data.Length) - imgStart);
                frame++;
                continue;
            }

            break;    // 想定外の構造: 未出力分をそのまま書いて終了
        }
        // Copies what follows the trailer or an unrecognized byte; in the normal case this is just
        // the 0x3B trailer.
        if (pos < data.Length)
            os.Write(data, pos, data.Length - pos);       // 残り（トレーラ等）をそのまま書く
    }

    private static System.Windows.Media.Imaging.BitmapSource Resize(
        System.Windows.Media.Imaging.BitmapSource src, ConvertOptions o)
    {
        // Zero or negative targets mean that side is not set.
        int tw = o.TargetWidth, th = o.TargetHeight;
        if (tw <= 0 && th <= 0) return src;
        int w = src.PixelWidth, h = src.PixelHeight;
        double sx, sy;
        // Stretching scales each axis on its own: 4000x3000 into 1920x1080 gives sx 0.48 and sy
        // 0.36.
        if (!o.KeepAspect && tw > 0 && th > 0)
        {
            sx = (double)tw / w;
            sy = (double)th / h;
        }
        else
        {
            // Keeping the aspect ratio uses the smaller factor of the sides that are set.
            // 4000x3000 with width 1920 and height 0 gives 0.48, producing 1920x1440, and an
            // 800x600 image would be enlarged by 2.4.
            double fw = tw > 0 ? (double)tw / w : double.PositiveInfinity;
            double fh = th > 0 ? (double)th / h : double.PositiveInfinity;
            double s = Math.Min(fw, fh);
            if (double.IsInfinity(s)) return src;
            sx = sy = s;
        }
        // 等倍は再サンプリングしない
        if (sx == 1 && sy == 1) return src;
        // Frozen so that it can be encoded from any thread.
        var tb = new System.Windows.Media.Imaging.TransformedBitmap(src,
            new System.Windows.Media.ScaleTransform(sx, sy));
        tb.Freeze();
        return tb;
    }

    private static System.Windows.Media.Imaging.BitmapEncoder CreateEncoder(ConvertOptions o) =>
        o.Format switch
        {
            ConvertFormat.Jpeg => new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = Math.Clamp(o.JpegQuality, 1, 100) },
            ConvertFormat.Png => new System.Windows.Media.Imaging.PngBitmapEncoder(),
            ConvertFormat.Bmp => new System.Windows.Media.Imaging.BmpBitmapEncoder(),
            ConvertFormat.Tiff => new System.Windows.Media.Imaging.TiffBitmapEncoder { Compression = System.Windows.Media.Imaging.TiffCompressOption.Zip },
            ConvertFormat.Gif => new System.Windows.Media.Imaging.GifBitmapEncoder(),
            _ => new System.Windows.Media.Imaging.PngBitmapEncoder(),
        };

    private static string ResolveOutput(string input, ConvertOptions o, out bool mustBeNew)
    {
        // With no OutputDir, the output goes to the input's own folder.
        string dir = o.OutputDir ?? Path.GetDirectoryName(Path.GetFullPath(input))!;
        // photo.png converted to JPEG becomes photo.jpg.
        string baseName = Path.GetFileNameWithoutExtension(input) + ExtensionOf(o.Format);
        string path = Path.Combine(dir, baseName);
        string pathFull = Path.GetFullPath(path);
        // Converting a.png to PNG in its own folder matches the input, so the output becomes "a
        // (1).png".
        bool sameAsInput = string.Equals(pathFull, Path.GetFullPath(input), StringComparison.OrdinalIgnoreCase);
        // 出力先がバッチの他の入力ファイルと一致する場合は上書きしない
        bool sameAsAnotherInput = o.BatchInputs != null && !sameAsInput && o.BatchInputs.Contains(pathFull);
        // 本バッチが既に書いた出力も上書きしない
        bool sameAsOwnOutput = o.BatchOutputs != null && o.BatchOutputs.Contains(pathFull);
        // mustBeNew のときは一意名を使い、作成時も新規作成に限る
        mustBeNew = sameAsInput || sameAsAnotherInput || sameAsOwnOutput || (File.Exists(path) && !o.Overwrite);
        if (mustBeNew) path = MakeUnique(path);
        return path;
    }

    private static string MakeUnique(string path)
    {
        string dir = Path.GetDirectoryName(path)!;
        string name = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        // 「X (2)」のように " (数字)" で終わる名前は「X (3)」と数値を加算する。
        int n = 1;
        // "photo (2)" restarts from base "photo" at 3, giving "photo (3).jpg" or the next free
        // number, rather than "photo (2) (1)".
        var tail = System.Text.RegularExpressions.Regex.Match(name, @"^(.*) \((\d+)\)$");
        if (tail.Success && int.TryParse(tail.Groups[2].Value, out int tn))
        {
            name = tail.Groups[1].Value;
            n = tn + 1;
        }
        // 空いている番号が見つかるまで進める
        for (int i = n; ; i++)
        {
            // Counts upward with no limit until a name is free.
            string candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Only these formats are flattened before JPEG encoding; every other format reaches the
    /// encoder as it is.
    /// </summary>
    private static bool HasAlpha(System.Windows.Media.PixelFormat f) =>
        f == System.Windows.Media.PixelFormats.Bgra32 ||
        f == System.Windows.Media.PixelFormats.Pbgra32 ||
        f == System.Windows.Media.PixelFormats.Prgba64 ||
        f == System.Windows.Media.PixelFormats.Rgba64 ||
        f == System.Windows.Media.PixelFormats.Rgba128Float ||
        f == System.Windows.Media.PixelFormats.Prgba128Float;
}
