/*
 * Holds the program's English texts and serves them two ways: T looks a key up and formats it with
 * arguments, and four attached properties (Title, Key, Header, Text) take a key from XAML and
 * write its text into the element. Each property shares one change callback from Register, which
 * waits until the element is initialized before writing. A single shared Instance carries a Theme
 * with the chrome brush and UI font.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ImgView.Localization;

/// <summary>
/// The program's texts by key (only English ships) and the window theme. XAML sets the attached
/// Title, Key, Header and Text properties to a key; the element then shows that key's text.
/// </summary>
public sealed class Loc
{
    /// <summary>
    /// Created on first use of Loc, so every caller reaches the same object and the same Theme.
    /// </summary>
    public static Loc Instance { get; } = new();
    public Theme Theme { get; } = new();

    /// <summary>
    /// Keys match exactly and case-sensitively, since the dictionary uses the default string
    /// comparer.
    /// </summary>
    static readonly Dictionary<string, string> English = new()
    {
        ["Convert.Title"] = "Convert images",
        ["Convert.DropHint"] = "Drop images here, or",
        ["Convert.Empty"] = "No images chosen.",
        ["Convert.DropToAdd"] = "Drop to add",
        ["Convert.Settings"] = "Settings",
        ["Convert.Format.Label"] = "Format:",
        ["Convert.Format.Jpeg"] = "JPEG",
        ["Convert.Format.Png"] = "PNG",
        ["Convert.Format.Bmp"] = "BMP",
        ["Convert.Quality"] = "Quality:",
        ["Convert.Resize"] = "Resize to",
        ["Convert.Mode.Keep"] = "Keep aspect ratio",
        ["Convert.Mode.Stretch"] = "Stretch (fill)",
        ["Convert.OutputSame"] = "Save next to the originals",
        ["Convert.OutputOther"] = "Save to:",
        ["Convert.Browse"] = "Browse…",
        ["Convert.Overwrite"] = "Overwrite existing files",
        ["Convert.Start"] = "Convert",
        ["Convert.FileCount"] = "Files: {0}",
        ["Convert.SelectFolder"] = "Choose the output folder",
        ["Convert.NoFiles"] = "Add images to convert first.",
        ["Convert.Converting"] = "Converting {0} of {1}: {2}",
        ["Convert.Stopped"] = "Stopped: {0} converted, {1} failed.",
        ["Convert.Done"] = "Done: {0} converted, {1} failed.",
        ["Convert.SomeFailed"] = "Some files could not be converted:\n",
        ["Convert.AndMore"] = "…and {0} more",
        ["Convert.FailedTitle"] = "Conversion failed",
        ["Convert.NeedDimension"] = "Enter a width, a height or both.",
        ["Convert.StretchNeedsBoth"] = "Stretching needs both a width and a height.",
        ["Convert.NeedFolder"] = "Choose the folder to save to.",
        ["Convert.CantCreateFolder"] = "Cannot create the output folder: {0}",
        ["Exif.Camera"] = "Camera",
        ["Exif.DateTaken"] = "Date taken",
        ["Exif.Software"] = "Software",
        ["Exif.Exposure"] = "Exposure",
        ["Exif.Aperture"] = "Aperture",
        ["Exif.Iso"] = "ISO",
        ["Exif.FocalLength"] = "Focal length",
        ["Exif.Make"] = "Make",
        ["Exif.Model"] = "Model",
    };

    /// <summary>The text of <paramref name="key"/> formatted with the args; an unknown key gives
    /// back the key itself.</summary>
    public static string T(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, English.GetValueOrDefault(key, key), args);

    /// <summary>
    /// The target must be a Window; on any other element the cast throws InvalidCastException when
    /// the text is applied.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        Register("Title", (e, s) => ((Window)e).Title = s);
    /// <summary>
    /// A TextBlock gets the text in Text; any other target must be a ContentControl, whose Content
    /// receives it, or the cast throws.
    /// </summary>
    public static readonly DependencyProperty KeyProperty = Register("Key", (e, s) =>
    {
        if (e is TextBlock t) t.Text = s;
        else ((ContentControl)e).Content = s;
    });
    /// <summary>
    /// Works only on HeaderedContentControl targets; the key's text goes into Header.
    /// </summary>
    public static readonly DependencyProperty HeaderProperty =
        Register("Header", (e, s) => ((HeaderedContentControl)e).Header = s);
    /// <summary>
    /// Unlike Key, this always writes Content, so a TextBlock target throws instead of getting
    /// Text.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        Register("Text", (e, s) => ((ContentControl)e).Content = s);

    /// <summary>
    /// The static Get/Set pairs let XAML set these as attached properties; for example, Loc.Key set
    /// to Convert.Start on a Button makes it show Convert.
    /// </summary>
    public static string GetTitle(DependencyObject o) => (string)o.GetValue(TitleProperty);
    public static void SetTitle(DependencyObject o, string value) => o.SetValue(TitleProperty, value);
    public static string GetKey(DependencyObject o) => (string)o.GetValue(KeyProperty);
    public static void SetKey(DependencyObject o, string value) => o.SetValue(KeyProperty, value);
    public static string GetHeader(DependencyObject o) => (string)o.GetValue(HeaderProperty);
    public static void SetHeader(DependencyObject o, string value) => o.SetValue(HeaderProperty, value);
    public static string GetText(DependencyObject o) => (string)o.GetValue(TextProperty);
    public static void SetText(DependencyObject o, string value) => o.SetValue(TextProperty, value);

    /// <summary>
    /// The text is put on the element once it is initialized, so it wins over a literal that the
    /// XAML sets after the key.
    /// </summary>
    static DependencyProperty Register(string name, Action<FrameworkElement, string> apply) =>
        DependencyProperty.RegisterAttached(name, typeof(string), typeof(Loc), new PropertyMetadata(null, (d, e) =>
        {
            // A null or non-string value, as when the property is cleared, returns early and
            // leaves the text already shown.
            if (d is not FrameworkElement element || e.NewValue is not string key) return;
            // Before initialization each change adds another Initialized handler, and they run in
            // order, so the last key set is the one left showing. T runs with no args here, so a
            // key whose text has {0}, such as Convert.FileCount, makes string.Format throw.
            if (element.IsInitialized) apply(element, T(key));
            else element.Initialized += (_, _) => apply(element, T(key));
        }));
}

/// <summary>Colours and fonts of the window chrome.</summary>
public sealed class Theme
{
    /// <summary>
    /// GetAsFrozen returns a frozen copy, so the brush cannot be changed and can be used from any
    /// thread.
    /// </summary>
    public Brush Chrome { get; } = (Brush)new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x26)).GetAsFrozen();
    public FontFamily UIFontFamily { get; } = new("Segoe UI");
}
