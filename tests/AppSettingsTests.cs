/*
 * Checks that AppSettings keeps a capped, newest-first recent list without duplicates, and that
 * its settings file loads back what was saved or falls back to defaults when unreadable.
 */
using System.Reflection;
using ImgView.Core;

namespace ImgView.Tests;

/// <summary>
/// Sharing a collection with the image source tests stops xUnit from running them in parallel on
/// the same settings file and AppSettings.Current.
/// </summary>
[Collection("AppSettings")]
public class AppSettingsTests
{
    /// <summary>
    /// Load is private and static, so reflection calls it to read the file back.
    /// </summary>
    static AppSettings Load() => (AppSettings)typeof(AppSettings)
        .GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

    [Fact]
    public void PushRecentPutsTheNewestFirstOncePerPathUpToTwelve()
    {
        var settings = new AppSettings();
        for (int i = 0; i < 13; i++)
            settings.PushRecent($"/pics/{i}");
        // The uppercase form of /pics/5 goes to the front and the old entry goes, so paths match
        // case-insensitively; 13 pushes left 12, losing /pics/0.
        settings.PushRecent("/PICS/5");
        Assert.Equal(12, settings.Recent.Count);
        Assert.Equal(new[] { "/PICS/5", "/pics/12", "/pics/11" }, settings.Recent.Take(3));
        Assert.DoesNotContain("/pics/5", settings.Recent);
        Assert.DoesNotContain("/pics/0", settings.Recent);
    }

    [Fact]
    public void SavedSettingsLoadBackTheSame()
    {
        // TestSetup's module initializer points the file into a temp folder, so saving here never
        // touches real settings.
        Assert.StartsWith(Path.GetTempPath(), AppSettings.FilePath);
        var saved = new AppSettings { SortOrder = SortOrder.Size, SortDescending = true, WindowWidth = 800 };
        saved.PushRecent("/pics");
        saved.Save();
        Assert.Contains("\"Size\"", File.ReadAllText(AppSettings.FilePath));

        var loaded = Load();
        Assert.Equal(SortOrder.Size, loaded.SortOrder);
        Assert.True(loaded.SortDescending);
        Assert.Equal(800, loaded.WindowWidth);
        // WindowLeft was never set, so it reads back as NaN.
        Assert.True(double.IsNaN(loaded.WindowLeft));
        Assert.Equal(new[] { "/pics" }, loaded.Recent);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void AMalformedOrNullFileGivesTheDefaults(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.FilePath)!);
        File.WriteAllText(AppSettings.FilePath, text);
        var loaded = Load();
        Assert.Equal(SortOrder.Name, loaded.SortOrder);
        // 1100 is the default width.
        Assert.Equal(1100, loaded.WindowWidth);
    }
}
