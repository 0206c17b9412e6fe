/*
 * Collects a few readable EXIF fields from a WPF frame's metadata into an ordered label/value
 * list. Read goes through the BitmapMetadata properties and raw tag queries one by one, and guards
 * each so a failing query only drops that field; ExifInfo.Add then discards blank values.
 * TryRational turns rational tags into numbers and accepts packed 64-bit values, "a/b" strings or
 * plain numbers, and Fallback shows the raw string when parsing fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media.Imaging;
using ImgView.Localization;

namespace ImgView.Core;

/// <summary>
/// EXIF из метаданных WPF-кадра: запросы {ushort=NNN} к IFD0 и к EXIF-поддиректории.
/// </summary>
sealed class ExifInfo
{
    public List<KeyValuePair<string, string>> Lines { get; } = new();
    public bool HasData => Lines.Count > 0;

    /// <summary>
    /// Null or blank values are skipped, so the list holds only fields with text, in insertion
    /// order.
    /// </summary>
    public void Add(string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            Lines.Add(new KeyValuePair<string, string>(label, value.Trim()));
    }
}

static class ExifReader
{
    public static ExifInfo? Read(BitmapFrame frame)
    {
        var info = new ExifInfo();
        // Without BitmapMetadata an empty ExifInfo comes back instead of null, and HasData is
        // false.
        if (frame.Metadata is not BitmapMetadata meta)
            return info; // форматы без EXIF/IPTC, например BMP

        // производитель и модель камеры
        try
        {
            // If both parts are missing, Trim leaves an empty string, which Add drops.
            info.Add(Loc.T("Exif.Camera"), $"{meta.CameraManufacturer} {meta.CameraModel}".Trim());
        }
        catch
        {
        }

        try
        {
            info.Add(Loc.T("Exif.DateTaken"), meta.DateTaken);
        }
        catch
        {
        }

        // ApplicationName — программа, записавшая файл
        try
        {
            if (meta.ApplicationName is { Length: > 0 } app)
                info.Add(Loc.T("Exif.Software"), app);
        }
        catch
        {
        }

        // If a frame lacks one of these paths, GetQuery either throws or returns null, and either
        // way the field is skipped.
        const string exif = "/app1/ifd/exif/";
        string ifd0 = "/app1/ifd/";

        info.Add(Loc.T("Exif.Exposure"), FormatExposure(Query(exif + "{ushort=33434}")));
        info.Add(Loc.T("Exif.Aperture"), FormatFNumber(Query(exif + "{ushort=33437}")));
        info.Add(Loc.T("Exif.Iso"), QueryStr(exif + "{ushort=34855}"));
        info.Add(Loc.T("Exif.FocalLength"), FormatFocal(Query(exif + "{ushort=37386}")));
        info.Add(Loc.T("Exif.Make"), QueryStr(ifd0 + "{ushort=271}"));
        info.Add(Loc.T("Exif.Model"), QueryStr(ifd0 + "{ushort=272}"));

        return info;

        string? QueryStr(string query)
        {
            try
            {
                object? obj = meta.GetQuery(query);
                // For an array value, only the first element is shown.
                if (obj is Array array)
                    return array.Length > 0 ? array.GetValue(0)?.ToString() : null;
                return obj?.ToString();
            }
            catch
            {
                return null;
            }
        }

        object? Query(string query)
        {
            try
            {
                return meta.GetQuery(query);
            }
            catch
            {
                return null;
            }
        }
    }

    // EXIF-дроби: RATIONAL приходит упакованным в 64 бита, строкой "a/b"
    // или готовым числом.
    static string? FormatExposure(object? raw)
    {
        if (!TryRational(raw, out double sec) || sec <= 0)
            return Fallback(raw);
        // Values under one second are shown as a reciprocal, so 0.004 becomes 1/250s, while 2.5
        // stays 2.5s.
        return sec < 1 ? $"1/{Math.Round(1 / sec)}s" : $"{sec:0.#}s";
    }

    static string? FormatFNumber(object? raw) =>
        TryRational(raw, out double f) && f > 0 ? $"f/{f:0.#}" : Fallback(raw);

    static string? FormatFocal(object? raw) =>
        TryRational(raw, out double mm) && mm > 0 ? $"{mm:0.#}mm" : Fallback(raw);

    // сырое строковое значение, если число не распознано
    static string? Fallback(object? raw) => raw as string;

    // Упакованная дробь: числитель в младших 32 битах, знаменатель в старших;
    // нулевой знаменатель — отказ.
    static bool TryRational(object? raw, out double value)
    {
        value = 0;
        switch (raw)
        {
            // Numerator in the low 32 bits, denominator in the high 32 bits; e.g. (250 << 32) | 1
            // gives 1/250 = 0.004.
            case ulong u:
            {
                uint hi32 = (uint)(u >> 32);
                if (hi32 == 0)
                    return false;
                value = (double)(uint)u / hi32;
                return true;
            }
            // Signed variant, with both halves read as int.
            case long s:
            {
                int hi32 = (int)(s >> 32);
                if (hi32 == 0)
                    return false;
                value = (double)(int)s / hi32;
                return true;
            }
            // This case must come before IConvertible, since string implements it too.
            case string text:
                return TryParseRationalString(text, out value);
            case IConvertible conv:
                try
                {
                    value = conv.ToDouble(CultureInfo.InvariantCulture);
                    return true;
                }
                catch
                {
                    return false;
                }
        }
        return false;
    }

    static bool TryParseRationalString(string raw, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        int slash = raw.IndexOf('/');
        // A slash at index 0 leaves no numerator, so it falls through to the plain parse, which
        // fails on the slash.
        if (slash > 0)
        {
            if (double.TryParse(raw.AsSpan(0, slash), NumberStyles.Any, CultureInfo.InvariantCulture, out double num) &&
                double.TryParse(raw.AsSpan(slash + 1), NumberStyles.Any, CultureInfo.InvariantCulture, out double den) &&
                den != 0)
            {
                value = num / den;
                return true;
            }
            return false;
        }
        return double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }
}
