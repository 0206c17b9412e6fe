using System.Windows;
using ImgView.Convert;

namespace ImgView;

/// <summary>
/// Starts the program: the Convert window, with the image files named on the command line.
/// </summary>
public static class App
{
    [STAThread]
    public static void Main(string[] args) => new Application().Run(new ConvertWindow(args));
}
