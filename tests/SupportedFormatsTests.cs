/*
 * Checks extension tests on file names: case is ignored, a bare name without a dot is no image,
 * and only some formats count as extended.
 */
using ImgView.Core;

namespace ImgView.Tests;

public class SupportedFormatsTests
{
    [Fact]
    public void FormatChecksIgnoreCase()
    {
        Assert.True(SupportedFormats.IsImage("a.JPG"));
        Assert.True(SupportedFormats.IsImage("layers.PSD"));
        Assert.False(SupportedFormats.IsImage("notes.txt"));
        // "png" alone has no extension, so it is not an image.
        Assert.False(SupportedFormats.IsImage("png"));
        Assert.True(SupportedFormats.IsArchive("book.CBZ"));
        Assert.True(SupportedFormats.IsRaw("shot.NEF"));
        Assert.False(SupportedFormats.IsRaw("shot.jpg"));
        Assert.True(SupportedFormats.IsJpeg("shot.JPEG"));
        Assert.False(SupportedFormats.IsJpeg("shot.png"));
    }

    [Fact]
    public void OnlyTheExtendedListIsExtended()
    {
        // WEBP, HEIC, AVIF and CR2 are extended, while JPEG, PNG and PSD are not.
        foreach (var path in new[] { "a.WEBP", "a.heic", "a.avif", "a.CR2" })
            Assert.True(SupportedFormats.IsExtendedFormat(path), path);
        foreach (var path in new[] { "a.jpg", "a.png", "a.psd" })
            Assert.False(SupportedFormats.IsExtendedFormat(path), path);
    }
}
