/*
 * Collects image paths into an observable list bound to the file list, reads the window's controls
 * into a ConvertOptions and then converts the files one at a time. Each file is handed to
 * ImageConverter.Convert on the thread pool, and the call is awaited so that progress and status
 * updates run back on the UI thread. A busy flag set through SetBusy blocks a second run, file
 * deletion and closing while a batch runs, and cancellation is checked only between files. The
 * full paths of the batch's inputs, plus an output set that starts empty, travel inside the
 * options so the converter can avoid overwriting them. Format, quality, resize and folder choices
 * are loaded from a JSON file in the constructor and saved when the window closes.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ImgView.Core;
using ImgView.Localization;

namespace ImgView.Convert;

/// <summary>
/// Mini-window for batch image conversion and resizing. Collects a list of
/// image files (passed in or dropped onto the list), lets the user pick an
/// output format, optional resize and output folder, then converts every file
/// on a background thread reporting per-file progress.
/// </summary>
public partial class ConvertWindow : Window
{
    /// <summary>
    /// Backing list for FilesList. AddFiles keeps it free of duplicates, compared
    /// case-insensitively, and Convert_Click copies it before the loop so the batch works on a
    /// fixed list.
    /// </summary>
    private readonly ObservableCollection<string> _files = [];
    /// <summary>
    /// Set by SetBusy(true) and cleared after the batch loop ends. Convert_Click, the Delete key
    /// handler, Close_Click and OnClosing all check it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Non-null only while a batch runs. Cancel_Click signals it, and the loop reads the token
    /// before starting each file, so the file already in progress always finishes.
    /// </summary>
    private CancellationTokenSource? _cts;

    // Window settings remembered between runs (not the file list itself)
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ImgView", "convert.json");

    /// <summary>
    /// Shape of the JSON settings file. The initializers supply values for properties that are
    /// absent from an existing file; if there is no file at all, the controls keep the values set
    /// in the constructor.
    /// </summary>
    private sealed class SavedSettings
    {
        /// <summary>
        /// Position in FormatCombo, which ReadOptions casts to ConvertFormat. It is clamped to the
        /// combo's item range when loaded.
        /// </summary>
        public int FormatIndex { get; set; }
        public int JpegQuality { get; set; } = 90;
        public bool ResizeEnabled { get; set; }
        /// <summary>
        /// Stored as the raw text of the box, so whatever was typed is restored. "0" means that
        /// side is unconstrained, because ParseDim turns it into 0.
        /// </summary>
        public string WidthValue { get; set; } = "1920";
        public string HeightValue { get; set; } = "0";
        /// <summary>
        /// 0 keeps the aspect ratio and 1 stretches, the same meaning ReadOptions gives the combo
        /// index. It is clamped to 0..1 when loaded.
        /// </summary>
        public int ResizeMode { get; set; }
        public bool SameFolder { get; set; } = true;
        public string? OutputDir { get; set; }
        public bool Overwrite { get; set; }
    }

    /// <summary>
    /// Creates the window, optionally pre-filling it with files to convert.
    /// </summary>
    public ConvertWindow(IEnumerable<string> files)
    {
        // The collection is bound before AddFiles fills it, and the combo defaults are set before
        // LoadSettings may replace them with saved values.
        InitializeComponent();
        FilesList.ItemsSource = _files;
        FormatCombo.SelectedIndex = 0;
        ResizeModeCombo.SelectedIndex = 0;
        AddFiles(files);
        LoadSettings();

        // The window handle that the DWM call needs exists only once the source is initialized, so
        // the title bar change waits for this event.
        SourceInitialized += (_, _) => TryUseDarkTitleBar();
    }

    /// <summary>
    /// Adds image files while skipping duplicates, unsupported extensions and
    /// files that no longer exist.
    /// </summary>
    public void AddFiles(IEnumerable<string> files)
    {
        // A path passed twice, even in different letter case, is added once. Missing files and
        // paths that SupportedFormats.IsImage rejects are dropped without a message.
        foreach (var file in files)
        {
            if (!File.Exists(file) || !SupportedFormats.IsImage(file)) continue;
            if (_files.Contains(file, StringComparer.OrdinalIgnoreCase)) continue;
            _files.Add(file);
        }
        // The count label is refreshed even when nothing new was added.
        CountLabel.Text = Loc.T("Convert.FileCount", _files.Count);
        if (EmptyHint != null)
            EmptyHint.Visibility = _files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FilesList_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops get the copy cursor; any other data is refused. Handled stops the list's
        // own drag handling from changing the effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void FilesList_DragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
            DragOverlay.Visibility = Visibility.Visible;
    }

    private void FilesList_DragLeave(object sender, DragEventArgs e)
    {
        // DragLeave can also fire while the pointer moves over elements inside the list, so the
        // overlay is hidden only when the pointer is really outside the list's bounds.
        var pos = e.GetPosition(FilesList);
        if (pos.X < 0 || pos.Y < 0 ||
            pos.X >= FilesList.ActualWidth || pos.Y >= FilesList.ActualHeight)
            DragOverlay.Visibility = Visibility.Collapsed;
    }

    private void FilesList_Drop(object sender, DragEventArgs e)
    {
        DragOverlay.Visibility = Visibility.Collapsed;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // Folders and non-image files in the drop are filtered out by AddFiles.
        var dropped = (string[])e.Data.GetData(DataFormats.FileDrop)!;
        AddFiles(dropped);
    }

    private void FormatCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The null check covers the event being raised while the XAML is still loading, before
        // QualityPanel is assigned. Quality applies only to index 0, the JPEG entry.
        if (QualityPanel != null)
            QualityPanel.IsEnabled = FormatCombo.SelectedIndex == 0; // JPEG only
    }

    private void QualitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider value is truncated, so 85.7 shows as 85, the same truncation ReadOptions
        // applies.
        if (QualityLabel != null)
            QualityLabel.Text = ((int)QualitySlider.Value).ToString();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Loc.T("Convert.SelectFolder") };
        if (dialog.ShowDialog(this) == true)
        {
            OutputDirBox.Text = dialog.FolderName;
            // Choosing a folder also selects the other-folder option, so ReadOptions actually uses
            // it.
            OtherFolderRadio.IsChecked = true;
        }
    }

    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        // Stops a second click from starting an overlapping batch.
        if (_busy) return;
        if (_files.Count == 0)
        {
            MessageBox.Show(this, Loc.T("Convert.NoFiles"), Loc.T("Convert.Title"));
            return;
        }

        var options = ReadOptions();
        // A null result means validation failed and a message has already been shown.
        if (options == null) return;

        SetBusy(true);
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        var targets = _files.ToList();
        // Full input paths, compared case-insensitively, let the converter avoid writing an output
        // over another file in this batch. A path that GetFullPath rejects is kept as given.
        options.BatchInputs = new HashSet<string>(
            targets.Select(f =>
            {
                try { return Path.GetFullPath(f); }
                catch { return f; }
            }),
            StringComparer.OrdinalIgnoreCase);
        // Starts empty; ImageConverter.Convert adds each output it writes. For example, converting
        // a.png and a.bmp to JPEG in one folder writes a.jpg first, and the second file then finds
        // a.jpg in this set and gets "a (1).jpg".
        options.BatchOutputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        Progress.Maximum = targets.Count;
        Progress.Value = 0;
        int ok = 0;
        var failures = new List<string>();
        bool cancelled = false;

        for (int i = 0; i < targets.Count; i++)
        {
            // The only cancellation point, so a cancel takes effect after the current file
            // finishes.
            if (token.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }
            var file = targets[i];
            StatusText.Text = Loc.T("Convert.Converting", i + 1, targets.Count, Path.GetFileName(file));
            // Convert catches its own exceptions and returns a result, so one bad file is recorded
            // and the loop moves on to the next.
            var result = await Task.Run(() => ImageConverter.Convert(file, options));
            if (result.Success) ok++;
            else failures.Add($"{Path.GetFileName(file)} — {result.Error}");
            Progress.Value = i + 1;
        }

        // Disposed and cleared, so a later Cancel_Click does nothing.
        _cts.Dispose();
        _cts = null;
        SetBusy(false);

        // ok counts successes and failures.Count counts errors; files skipped by a cancel are in
        // neither count.
        StatusText.Text = cancelled
            ? Loc.T("Convert.Stopped", ok, failures.Count)
            : Loc.T("Convert.Done", ok, failures.Count);

        if (failures.Count > 0)
        {
            var sb = new System.Text.StringBuilder(Loc.T("Convert.SomeFailed"));
            // At most 20 failure lines are listed. With 25 failures, 20 lines appear and the
            // AndMore line reports the other 5.
            foreach (var f in failures.Take(20))
                sb.AppendLine(f);
            if (failures.Count > 20)
                sb.AppendLine(Loc.T("Convert.AndMore", failures.Count - 20));
            MessageBox.Show(this, sb.ToString(), Loc.T("Convert.FailedTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Reads the UI into a <see cref="ConvertOptions"/>, or null if invalid.</summary>
    private ConvertOptions? ReadOptions()
    {
        // Math.Max maps an unselected combo (-1) to the first format.
        var options = new ConvertOptions
        {
            Format = (ConvertFormat)Math.Max(0, FormatCombo.SelectedIndex),
            JpegQuality = (int)QualitySlider.Value,
            Overwrite = OverwriteCheck.IsChecked == true
        };

        if (ResizeCheck.IsChecked == true)
        {
            var width = ParseDim(WidthBox.Text);
            var height = ParseDim(HeightBox.Text);
            // ParseDim turns empty, non-numeric or non-positive text into 0, which means no limit
            // on that side; at least one side must be set.
            if (width <= 0 && height <= 0)
            {
                MessageBox.Show(this, Loc.T("Convert.NeedDimension"), Loc.T("Convert.Title"));
                return null;
            }
            // Index 0 keeps the aspect ratio and needs only one side, such as width 1920 and
            // height 0. Stretching needs both sides.
            var keep = ResizeModeCombo.SelectedIndex == 0;
            if (!keep && (width <= 0 || height <= 0))
            {
                MessageBox.Show(this, Loc.T("Convert.StretchNeedsBoth"), Loc.T("Convert.Title"));
                return null;
            }
            options.TargetWidth = width;
            options.TargetHeight = height;
            options.KeepAspect = keep;
        }

        if (OtherFolderRadio.IsChecked == true)
        {
            // The folder is created here so that a bad path is reported once, before the batch
            // starts, rather than failing every file.
            var dir = OutputDirBox.Text.Trim();
            if (string.IsNullOrEmpty(dir))
            {
                MessageBox.Show(this, Loc.T("Convert.NeedFolder"), Loc.T("Convert.Title"));
                return null;
            }
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex)
            {
                MessageBox.Show(this, Loc.T("Convert.CantCreateFolder", ex.Message), Loc.T("Convert.Title"));
                return null;
            }
            // OutputDir is set only here; ResolveOutput falls back to each input's own folder when
            // it is null.
            options.OutputDir = dir;
        }

        return options;
    }

    /// <summary>
    /// Disabling SettingsGroup keeps the options fixed during a run. A null Cursor restores the
    /// inherited cursor.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        ConvertButton.IsEnabled = !busy;
        CancelButton.IsEnabled = busy;
        SettingsGroup.IsEnabled = !busy;
        Cursor = busy ? Cursors.Wait : null;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no batch is running, because _cts is null then.
        _cts?.Cancel();
    }

    private void FilesList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Deleting is blocked while busy. The selected items are copied to a list first, because
        // removing entries from the collection changes SelectedItems.
        if (_busy || e.Key != Key.Delete) return;
        foreach (string path in FilesList.SelectedItems.Cast<string>().ToList())
            _files.Remove(path);
        CountLabel.Text = Loc.T("Convert.FileCount", _files.Count);
        EmptyHint.Visibility = _files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        e.Handled = true;
    }

    private void ResizeBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !e.Text.All(char.IsDigit);
    }

    /// <summary>
    /// "800" gives 800, while "", "-5", "abc" and numbers too large for int give 0.
    /// </summary>
    private static int ParseDim(string text)
        => int.TryParse(text, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0 ? v : 0;

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // The close button does nothing while a batch runs.
        if (!_busy) Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing by any route is refused while busy, because the running loop keeps updating this
        // window's controls.
        if (_busy)
        {
            e.Cancel = true;
            return;
        }
        // Settings are saved only on a close that goes ahead.
        SaveSettings();
        base.OnClosing(e);
    }

    private void LoadSettings()
    {
        // Any I/O or JSON error is ignored. Values applied before the failing step remain, and the
        // rest keep their current values.
        try
        {
            if (!File.Exists(SettingsPath)) return;
            using var stream = File.OpenRead(SettingsPath);
            var s = System.Text.Json.JsonSerializer.Deserialize<SavedSettings>(stream);
            if (s == null) return;

            // Clamping stops a stale or hand-edited file from selecting an index outside the
            // combo's range.
            FormatCombo.SelectedIndex = Math.Clamp(s.FormatIndex, 0, FormatCombo.Items.Count - 1);
            QualitySlider.Value = Math.Clamp(s.JpegQuality, 1, 100);
            ResizeCheck.IsChecked = s.ResizeEnabled;
            if (!string.IsNullOrEmpty(s.WidthValue)) WidthBox.Text = s.WidthValue;
            if (!string.IsNullOrEmpty(s.HeightValue)) HeightBox.Text = s.HeightValue;
            ResizeModeCombo.SelectedIndex = Math.Clamp(s.ResizeMode, 0, 1);
            if (s.SameFolder) SameFolderRadio.IsChecked = true;
            else OtherFolderRadio.IsChecked = true;
            if (!string.IsNullOrEmpty(s.OutputDir)) OutputDirBox.Text = s.OutputDir;
            OverwriteCheck.IsChecked = s.Overwrite;
        }
        catch { }
    }

    private void SaveSettings()
    {
        try
        {
            // Creates the ImgView folder under the roaming application data folder on the first
            // save.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var model = new SavedSettings
            {
                FormatIndex = FormatCombo.SelectedIndex,
                JpegQuality = (int)QualitySlider.Value,
                ResizeEnabled = ResizeCheck.IsChecked == true,
                WidthValue = WidthBox.Text,
                HeightValue = HeightBox.Text,
                ResizeMode = ResizeModeCombo.SelectedIndex,
                SameFolder = SameFolderRadio.IsChecked == true,
                OutputDir = OutputDirBox.Text,
                Overwrite = OverwriteCheck.IsChecked == true
            };
            // File.Create truncates any existing file, so the whole model is rewritten each time.
            // Errors are ignored, so closing is never blocked by a failed save.
            using var stream = File.Create(SettingsPath);
            System.Text.Json.JsonSerializer.Serialize(stream, model);
        }
        catch { }
    }

    /// <summary>
    /// Enables the immersive dark title bar for the window's HWND.
    /// </summary>
    private void TryUseDarkTitleBar()
    {
        // Called from SourceInitialized, so the handle already exists.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int useDark = 1;
        // Both attribute ids are set and their return values are ignored, so the dark title bar
        // applies on systems that accept either one.
        DwmSetWindowAttribute(hwnd, 20, ref useDark, sizeof(int)); // DWMWA_USE_IMMERSIVE_DARK_MODE
        DwmSetWindowAttribute(hwnd, 19, ref useDark, sizeof(int)); // DWMWA_USE_IMMERSIVE_DARK_MODE_OLD
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int attributeValue, int attributeSize);
}
