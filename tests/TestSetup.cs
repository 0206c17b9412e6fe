using System.Runtime.CompilerServices;

namespace ImgView.Tests;

static class TestSetup
{
    /// <summary>
    /// AppSettings fixes its file path from ApplicationData on first use, which on Linux follows
    /// XDG_CONFIG_HOME: point it at a new temp folder before any test touches AppSettings.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepSettingsInTempFolder()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("imgview-config").FullName);

    /// <summary>A new temp folder holding the given files, each with its text as content.</summary>
    internal static string Folder(params (string Name, string Text)[] files)
    {
        var dir = Directory.CreateTempSubdirectory("imgview-test").FullName;
        foreach (var (name, text) in files)
        {
            var path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        return dir;
    }
}
