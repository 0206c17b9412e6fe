/*
 * Result of loading an image: one or more frames plus metadata. A non-null DelaysMs with several
 * frames marks an animation, and a null one with several frames marks pages, so Animated and
 * MultiPage never both hold; Primary requires at least one frame.
 */
using System.Collections.Concurrent;
using System.Windows.Media.Imaging;

namespace ImgView.Core;

/// <summary>
/// Загруженное изображение: кадры (анимация или страницы) + метаданные.
/// </summary>
sealed class LoadedImage
{
    public required BitmapSource[] Frames { get; init; }
    public int[]? DelaysMs { get; init; }
    public required int PixelWidth { get; init; }
    public required int PixelHeight { get; init; }
    public string? Codec { get; set; }
    public ExifInfo? Exif { get; set; }
    public long FileBytes { get; set; }

    public bool Animated => DelaysMs != null && Frames.Length > 1;
    public bool MultiPage => DelaysMs == null && Frames.Length > 1;
    public BitmapSource Primary => Frames[0];
}
