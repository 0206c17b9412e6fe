/*
 * Holds the viewer's settings and persists them as indented JSON, either next to the executable
 * when a marker file sits there or under the roaming AppData folder. Current loads the file on
 * first access and hands out that same instance afterwards; callers change properties and call
 * Save to write them back. Load and Save both swallow every exception, so a missing, broken or
 * unwritable file yields defaults or no change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ImgView.Core;

/// <summary>
/// Настройки приложения. JSON рядом с .exe (portable: файл-метка ImgView.portable)
/// или в %AppData%\ImgView.
/// </summary>
sealed class AppSettings
{
    const int MaxRecent = 12;
    static AppSettings? _current;

    // режим «portable»: файл-метка ImgView.portable рядом с .exe
    static readonly string ExeDir =
        AppContext.BaseDirectory;

    /// <summary>
    /// Checked once at type initialisation, so adding or removing the marker file has no effect
    /// until restart.
    /// </summary>
    public static bool Portable { get; } =
        File.Exists(Path.Combine(ExeDir, "ImgView.portable"));

    public static string FilePath { get; } = Portable
        ? Path.Combine(ExeDir, "settings.json")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ImgView", "settings.json");

    /// <summary>
    /// Named literals are needed because WindowLeft and WindowTop default to NaN, which the
    /// serializer would otherwise refuse to write, making Save silently fail.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public string Language { get; set; } = "system"; // или код культуры, напр. "ru-RU"
    public double WindowWidth { get; set; } = 1100;
    public double WindowHeight { get; set; } = 720;
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public bool WindowMaximized { get; set; }
    public bool InfoPanelVisible { get; set; }
    public bool ThumbBarVisible { get; set; }
    public int SlideshowSeconds { get; set; } = 3;
    public bool SlideshowRandom { get; set; }
    /// <summary>
    /// Stored as the enum name instead of its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SortOrder SortOrder { get; set; }
    public bool SortDescending { get; set; }
    public bool GroupRawJpeg { get; set; }
    public bool DeleteWithoutConfirm { get; set; }
    public string? LastFolder { get; set; }
    public List<string> Recent { get; set; } = new();

    /// <summary>
    /// Keeps at most MaxRecent unique paths, newest first, with duplicates matched ignoring case;
    /// e.g. reopening the third entry moves it to index 0 instead of adding a second copy.
    /// </summary>
    public void PushRecent(string path)
    {
        try
        {
            // Normalised so that relative and absolute spellings of one file match; if this
            // throws, the raw string is kept.
            path = Path.GetFullPath(path);
        }
        catch
        {
            // путь может быть невалидным
        }

        Recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Recent.Insert(0, path);
        while (Recent.Count > MaxRecent)
            Recent.RemoveAt(Recent.Count - 1);
    }

    public static AppSettings Current => _current ??= Load();

    static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions);
                if (loaded != null)
                    return loaded;
            }
        }
        catch
        {
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            string dir = Path.GetDirectoryName(FilePath)!;
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch
        {
        }
    }
}
