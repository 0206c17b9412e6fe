using System.IO;

namespace ImgView.Convert;

/// <summary>Output format for the conversion tool.</summary>
public enum ConvertFormat { Jpeg, Png, Bmp, Tiff, Gif }

/// <summary>User-chosen settings for a batch conversion run.</summary>
internal sealed class ConvertOptions
{
    public ConvertFormat Format { get; set; } = ConvertFormat.Jpeg;
    /// <summary>Width target in pixels; 0 = unset.</summary>
    public int TargetWidth { get; set; }
    /// <summary>Height target in pixels; 0 = unset.</summary>
    public int TargetHeight { get; set; }
    /// <summary>True = keep the aspect ratio; false = stretch to the exact size.</summary>
    public bool KeepAspect { get; set; } = true;
    /// <summary>JPEG output quality, 1-100.</summary>
    public int JpegQuality { get; set; } = 90;
    /// <summary>Null = beside the original. Otherwise save here.</summary>
    public string? OutputDir { get; set; }
    /// <summary>Overwrite an existing target instead of skipping it.</summary>
    public bool Overwrite { get; set; }
    /// <summary>
    /// Full paths of every file in the current batch, compared case-insensitively.
    /// </summary>
    public IReadOnlySet<string>? BatchInputs { get; set; }
    /// <summary>
    /// Collects paths written during the current batch; the window creates a fresh empty set for
    /// each run.
    /// </summary>
    public ISet<string>? BatchOutputs { get; set; }
}

/// <summary>Result of converting a single file.</summary>
internal sealed class ConvertResult
{
    /// <summary>
    /// Path of the source file this result describes.
    /// </summary>
    public required string Input { get; init; }
    public bool Success { get; init; }
    /// <summary>Path that was written.</summary>
    public string? Output { get; init; }
    /// <summary>
    /// Message shown in the failure summary when Success is false.
    /// </summary>
    public string? Error { get; init; }
}
