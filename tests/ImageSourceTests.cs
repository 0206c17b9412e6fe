/*
 * Tests folder and archive image sources: which files they list, in what order, which index they
 * open at, and how removal, renaming and disposal change them, plus the natural comparer and the
 * sort tie rule. Folders come from TestSetup.Folder, where each file's text is its content, so
 * Read tells files apart by what it returns.
 */
using System.IO.Compression;
using ImgView.Core;

namespace ImgView.Tests;

/// <summary>Folder and archive browsing read AppSettings.Current, so they share its collection.</summary>
[Collection("AppSettings")]
public class ImageSourceTests
{
    /// <summary>
    /// Each item's Name, by index from 0 to Count-1.
    /// </summary>
    static string[] Names(IImageSource source) => Enumerable.Range(0, source.Count).Select(i => source[i].Name).ToArray();

    static string Read(ImageItem item)
    {
        using var reader = new StreamReader(item.Open());
        return reader.ReadToEnd();
    }

    [Fact]
    public void OpeningAFileListsTheImagesOfItsFolderInNaturalOrder()
    {
        // The text file and the image in sub are left out; only images directly in the folder are
        // listed.
        var dir = TestSetup.Folder(("img10.png", "ten"), ("img2.png", "two"), ("img1.jpg", "one"),
            ("notes.txt", "n"), ("sub/img0.png", "zero"));
        using var source = new FolderImageSource(Path.Combine(dir, "img2.png"));
        Assert.Equal(new[] { "img1.jpg", "img2.png", "img10.png" }, Names(source));
        // Opening img2.png gives index 1, its place after img1.jpg.
        Assert.Equal(1, source.InitialIndex);
        Assert.Equal("ten", Read(source[2]));
    }

    [Fact]
    public void DateAndSizeOrdersFollowTheSettingsAndCanBeDescending()
    {
        var dir = TestSetup.Folder(("a.png", "aaa"), ("b.png", "b"), ("c.png", "cc"));
        File.SetLastWriteTime(Path.Combine(dir, "a.png"), new DateTime(2020, 1, 1));
        File.SetLastWriteTime(Path.Combine(dir, "b.png"), new DateTime(2021, 1, 1));
        File.SetLastWriteTime(Path.Combine(dir, "c.png"), new DateTime(2019, 1, 1));
        var settings = AppSettings.Current;
        try
        {
            settings.SortOrder = SortOrder.Date;
            // By write time: c 2019, a 2020, b 2021.
            Assert.Equal(new[] { "c.png", "a.png", "b.png" }, Names(new FolderImageSource(dir)));
            settings.SortOrder = SortOrder.Size;
            settings.SortDescending = true;
            // Descending by size: a has 3 bytes, c 2, b 1.
            Assert.Equal(new[] { "a.png", "c.png", "b.png" }, Names(new FolderImageSource(dir)));
        }
        finally
        {
            // Restores the defaults the other tests in the collection expect, even when an
            // assertion fails.
            settings.SortOrder = SortOrder.Name;
            settings.SortDescending = false;
        }
    }

    [Fact]
    public void GroupingRawWithJpegDropsTheRawAndOpensItsJpeg()
    {
        var dir = TestSetup.Folder(("a.jpg", "jpeg"), ("A.NEF", "raw"), ("b.nef", "raw"), ("0.png", "png"));
        AppSettings.Current.GroupRawJpeg = true;
        try
        {
            using var source = new FolderImageSource(Path.Combine(dir, "A.NEF"));
            // A.NEF pairs with a.jpg despite the case difference and is dropped; b.nef has no JPEG
            // and stays.
            Assert.Equal(new[] { "0.png", "a.jpg", "b.nef" }, Names(source));
            // Opening the dropped raw lands on its JPEG, a.jpg at index 1.
            Assert.Equal(1, source.InitialIndex);
        }
        finally
        {
            AppSettings.Current.GroupRawJpeg = false;
        }
    }

    [Fact]
    public void RemoveAtAndRenameChangeTheList()
    {
        var dir = TestSetup.Folder(("a.png", "a"), ("b.png", "b"));
        using var source = new FolderImageSource(dir);
        source.RemoveAt(0);
        var renamed = Path.Combine(dir, "c.png");
        File.Move(Path.Combine(dir, "b.png"), renamed);
        source.Rename(0, renamed);
        Assert.Equal(new[] { "c.png" }, Names(source));
        Assert.Equal(renamed, source[0].FilePath);
        Assert.Equal("b", Read(source[0]));
    }

    [Fact]
    public void AnArchiveListsItsNonEmptyImagesInNaturalOrderUntilDisposed()
    {
        var path = Path.Combine(TestSetup.Folder(), "book.cbz");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            zip.CreateEntry("folder/");
            foreach (var (name, text) in new[] { ("img10.png", "ten"), ("img2.png", "two"), ("sub/img1.png", "one"),
                         ("notes.txt", "n"), ("empty.png", "") })
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(text);
        }
        var source = new ArchiveImageSource(path);
        // The folder entry, notes.txt and the empty image are skipped; sub/img1.png comes last,
        // after img2 and img10, yet is named by its file name alone.
        Assert.Equal(new[] { "img2.png", "img10.png", "img1.png" }, Names(source));
        Assert.Equal("ten", Read(source[1]));
        source.Dispose();
        // After Dispose the archive is closed, so opening an entry throws.
        Assert.Throws<ObjectDisposedException>(() => source[0].Open());
    }

    [Fact]
    public void ASolidArchiveIsExtractedOnceIntoTheCache()
    {
        var source = new ArchiveImageSource(Path.Combine(AppContext.BaseDirectory, "data", "solid.7z"));
        source.Dispose();
        // Only bytes cached up front can still be opened once the archive is closed.
        Assert.Equal(new[] { "img2.png", "img10.png" }, Names(source));
        Assert.Equal("two", Read(source[0]));
    }

    [Fact]
    public void NaturalOrderReadsNumbersAndIgnoresCase()
    {
        var names = new[] { "img10", "IMG9", "img007", "img", "img1a", "img1", "Img1", null };
        Array.Sort(names, NaturalComparer.Instance);
        // null sorts first and a bare prefix before its numbered forms; img007 counts as 7, after
        // 1 and before 9; Img1 and img1 differ only in case, and Img1 comes first.
        Assert.Equal(new[] { null, "img", "Img1", "img1", "img1a", "img007", "IMG9", "img10" }, names);
    }

    [Fact]
    public void DateAndSizeTiesFallBackToNameOrderWhateverTheDirection()
    {
        var day = new DateTime(2024, 1, 1);
        var b10 = new SortKey("b10", day, 5);
        var b2 = new SortKey("b2", day, 5);
        // b10 and b2 share date and size, so natural name order decides: b2 before b10, a positive
        // result even when descending.
        Assert.True(ImageSort.Compare(b10, b2, SortOrder.Date, descending: true) > 0);
        Assert.True(ImageSort.Compare(b10, b2, SortOrder.Size, descending: false) > 0);
        // Descending reverses only the Name order.
        Assert.True(ImageSort.Compare(b10, b2, SortOrder.Name, descending: true) < 0);
    }
}
