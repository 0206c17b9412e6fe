/*
 * Builds ordered lists of image items from either a folder or an archive; each item carries an
 * Open delegate that produces a stream only when called. Both sources order their items once, at
 * construction, through ImageSort.Compare with the sort settings current at that moment. The
 * folder source can drop RAW files that have a same-name JPEG, and it works out which position to
 * open first. The archive source decompresses a solid archive once into a size-capped cache;
 * otherwise it buffers each entry under a lock when that entry is opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ImgView.Core;

internal readonly struct SortKey
{
    public SortKey(string name, DateTime date, long size)
    {
        Name = name;
        Date = date;
        Size = size;
    }

    public string Name { get; }
    public DateTime Date { get; }
    public long Size { get; }
}

internal static class ImageSort
{
    /// <summary>
    /// For Name order, only the natural name comparison is used, and descending simply negates it.
    /// For the other orders, names break ties in ascending order even when descending is set, so
    /// two equal-sized files "a2" and "a10" keep a2 first in both directions.
    /// </summary>
    public static int Compare(in SortKey a, in SortKey b, SortOrder order, bool descending)
    {
        if (order == SortOrder.Name)
        {
            var c = NaturalComparer.Instance.Compare(a.Name, b.Name);
            return descending ? -c : c;
        }

        // Any order other than Name or Date compares by size.
        int c2 = order == SortOrder.Date ? a.Date.CompareTo(b.Date) : a.Size.CompareTo(b.Size);
        if (c2 != 0)
            return descending ? -c2 : c2;
        return NaturalComparer.Instance.Compare(a.Name, b.Name);
    }
}

/// <summary>An addressable image: its stream can be opened repeatedly.</summary>
internal sealed class ImageItem
{
    public required string Name { get; init; }
    /// <summary>Full path for folder images; null for archive entries.</summary>
    public string? FilePath { get; init; }
    public required Func<Stream> Open { get; init; }
    public long Length { get; init; }
}

internal sealed class FolderImageSource : IImageSource
{
    private readonly List<ImageItem> _items;

    public string Directory { get; }
    public string Title { get; }
    public int InitialIndex { get; }

    /// <summary>
    /// pathOrDir may be a file or a directory. For a file, the list covers the file's parent
    /// directory and that file is preselected. InitialIndex stays 0 when nothing matches.
    /// </summary>
    public FolderImageSource(string pathOrDir)
    {
        string? initial = null;
        if (File.Exists(pathOrDir))
        {
            Directory = Path.GetDirectoryName(Path.GetFullPath(pathOrDir)) ?? pathOrDir;
            initial = Path.GetFullPath(pathOrDir);
        }
        else Directory = Path.GetFullPath(pathOrDir);
        Title = Directory;

        var files = EnumerateSorted(Directory); // full-path metadata carried through grouping
        if (AppSettings.Current.GroupRawJpeg)
        {
            files = GroupRawJpeg(files);
            // If the opened file is a RAW that grouping dropped in favor of a
            // same-name JPEG, select that JPEG instead.
            if (initial != null && SupportedFormats.IsRaw(initial) &&
                !files.Any(f => string.Equals(f.Path, initial, StringComparison.OrdinalIgnoreCase)))
            {
                var baseName = Path.GetFileNameWithoutExtension(initial);
                var kept = files.FirstOrDefault(f =>
                    SupportedFormats.IsJpeg(f.Path) &&
                    string.Equals(Path.GetFileNameWithoutExtension(f.Path), baseName, StringComparison.OrdinalIgnoreCase));
                // FileEntry is a record class, so default is null here. If no matching JPEG
                // exists, initial keeps the RAW path, which no longer matches any item, and
                // InitialIndex falls back to 0.
                if (kept != default) initial = kept.Path;
            }
        }
        _items = new List<ImageItem>(files.Count);
        // Items keep the sorted order. The initial path is matched case-insensitively to find its
        // index.
        for (int i = 0; i < files.Count; i++)
        {
            _items.Add(MakeItem(files[i].Path, files[i].Length));
            if (initial != null && string.Equals(files[i].Path, initial, StringComparison.OrdinalIgnoreCase))
                InitialIndex = i;
        }
    }

    /// <summary>
    /// Keeps only names with a supported image extension. The sort key uses the bare file name,
    /// while the entry keeps the full path and length.
    /// </summary>
    private static List<FileEntry> EnumerateSorted(string dir)
    {
        var s = AppSettings.Current;
        var scratch = new List<(FileEntry File, SortKey Key)>();
        foreach (var fi in new DirectoryInfo(dir).EnumerateFiles())
        {
            if (!SupportedFormats.IsImage(fi.Name)) continue;
            // Metadata may be transiently unreadable; keep the file with neutral
            // fallback values instead of silently hiding it from the viewer.
            long len = 0; DateTime date = default;
            // On failure, len stays 0 and date stays DateTime.MinValue, so such a file sorts first
            // when sorting ascending by date or size.
            try { len = fi.Length; date = fi.LastWriteTime; } catch { }
            scratch.Add((new FileEntry(fi.FullName, len), new SortKey(fi.Name, date, len)));
        }

        scratch.Sort((a, b) => ImageSort.Compare(a.Key, b.Key, s.SortOrder, s.SortDescending));
        return scratch.ConvertAll(x => x.File);
    }

    /// <summary>Creates a closed-over lazy loader — no file handle is opened at enumeration.</summary>
    private static ImageItem MakeItem(string fullPath, long length) => new()
    {
        Name = Path.GetFileName(fullPath),
        FilePath = fullPath,
        Length = length,
        Open = () => new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read),
    };

    /// <summary>
    /// Drops every RAW file whose base name matches any JPEG, case-insensitively, and otherwise
    /// keeps the incoming order. For example, IMG_1.CR2 next to img_1.jpg leaves only the JPEG.
    /// </summary>
    private static List<FileEntry> GroupRawJpeg(List<FileEntry> files)
    {
        var jpegBases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
            if (SupportedFormats.IsJpeg(f.Path))
                jpegBases.Add(Path.GetFileNameWithoutExtension(f.Path));
        // With no JPEGs present, the same list instance is returned unfiltered.
        if (jpegBases.Count == 0) return files;
        return files.Where(f =>
            !SupportedFormats.IsRaw(f.Path) ||
            !jpegBases.Contains(Path.GetFileNameWithoutExtension(f.Path))).ToList();
    }

    public int Count => _items.Count;
    public ImageItem this[int index] => _items[index];
    public bool SupportsRemove => true;
    /// <summary>
    /// Only the in-memory list changes. Later indices shift down by one.
    /// </summary>
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public bool SupportsRename => true;
    /// <summary>
    /// The renamed item takes the same slot and keeps the old length, and the list is not
    /// re-sorted.
    /// </summary>
    public void Rename(int index, string newFullPath) => _items[index] = MakeItem(newFullPath, _items[index].Length);

    /// <summary>
    /// Nothing to release, because each item opens its own file only inside Open.
    /// </summary>
    public void Dispose() { }

    /// <summary>Internal enumeration carrier for metadata surviving extension grouping.</summary>
    private sealed record FileEntry(string Path, long Length);
}

/// <summary>
/// Archive-backed source. Entries are held open via the shared archive; each
/// Open() returns a fresh MemoryStream over the entry so decoding results can
/// outlive the read pointer.
/// </summary>
internal sealed class ArchiveImageSource : IImageSource
{
    private readonly SharpCompress.Archives.IArchive _archive;
    private readonly List<SharpCompress.Archives.IArchiveEntry> _entries;
    private const long MaxSolidCacheBytes = 1000L * 1000 * 1000; // 1 GB total: bounds RAM for huge solid archives
    /// <summary>
    /// Non-null only for a solid archive whose image entries fit under MaxSolidCacheBytes.
    /// </summary>
    private readonly Dictionary<string, byte[]>? _solidCache;
    /// <summary>
    /// Serializes decompression of uncached entries against each other and against Dispose.
    /// </summary>
    private readonly object _lock = new();
    private bool _disposed;

    public string Title { get; }

    /// <summary>
    /// Only entries that are not directories, have a non-zero size, have a key and carry an image
    /// extension are kept. If enumeration throws, the archive is disposed before the exception
    /// propagates.
    /// </summary>
    public ArchiveImageSource(string archivePath)
    {
        Title = archivePath;
        _archive = SharpCompress.Archives.ArchiveFactory.OpenArchive(archivePath);
        try
        {
            _entries = _archive.Entries
                .Where(e => !e.IsDirectory && e.Size > 0 && e.Key != null && SupportedFormats.IsImage(e.Key))
                .ToList();
        }
        catch { _archive.Dispose(); throw; }
        var s = AppSettings.Current;
        _entries.Sort((a, b) => ImageSort.Compare(KeyOf(a), KeyOf(b), s.SortOrder, s.SortDescending));
        // Solid archives decompress sequentially, so every image entry is
        // extracted and cached in one pass up front.
        bool solid = false;
        // A failure to read IsSolid is treated as not solid.
        try { solid = _archive.IsSolid; } catch { }
        if (solid) _solidCache = TryExtractSolid();
    }

    /// <summary>
    /// One sequential decompression pass caching every image entry, keyed by
    /// entry name. Returns null when the total size exceeds
    /// <see cref="MaxSolidCacheBytes"/>.
    /// </summary>
    private Dictionary<string, byte[]>? TryExtractSolid()
    {
        long total = 0;
        foreach (var e in _entries) total += e.Size;
        // Uses the sizes the entries declare. Past 1 GB, no cache is built and every Open
        // decompresses its entry individually.
        if (total > MaxSolidCacheBytes) return null;
        // Keys are matched case-insensitively. Two entries whose names differ only in case share
        // one cache slot, and the later one extracted wins.
        var wanted = new HashSet<string>(_entries.Select(e => e.Key!), StringComparer.OrdinalIgnoreCase);
        var cache = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var reader = _archive.ExtractAllEntries();
            while (reader.MoveToNextEntry())
            {
                var e = reader.Entry;
                if (!e.IsDirectory && e.Key != null && wanted.Contains(e.Key))
                {
                    // The initial capacity is capped at 64 MB, and larger entries grow the stream
                    // as they are copied.
                    using var ms = new MemoryStream((int)Math.Clamp(e.Size, 0L, 64_000_000L));
                    using (var es = reader.OpenEntryStream()) es.CopyTo(ms);
                    cache[e.Key] = ms.ToArray();
                }
            }
        }
        catch { /* unreadable entry: entries without cache simply read individually */ }
        return cache;
    }

    /// <summary>Sort key from the entry's name, last-modified time and size.</summary>
    private static SortKey KeyOf(SharpCompress.Archives.IArchiveEntry e)
        => new(e.Key ?? "", e.LastModifiedTime ?? default, e.Size);

    public int Count => _entries.Count;
    public bool SupportsRemove => false;
    public void RemoveAt(int index) => throw new NotSupportedException();
    public bool SupportsRename => false;
    public void Rename(int index, string newFullPath) => throw new NotSupportedException();

    /// <summary>
    /// Each access builds a new ImageItem. Its Open closure captures the entry and its declared
    /// size.
    /// </summary>
    public ImageItem this[int index]
    {
        get
        {
            var entry = _entries[index];
            var len = entry.Size;
            return new ImageItem
            {
                Name = Path.GetFileName(entry.Key ?? index.ToString()),
                FilePath = null,
                Length = len,
                Open = () =>
                {
                    // A cache hit needs no lock and returns a read-only stream over the shared
                    // cached array.
                    if (_solidCache != null && entry.Key != null &&
                        _solidCache.TryGetValue(entry.Key, out var bytes))
                        return new MemoryStream(bytes, false);

                    // Entries must not decompress concurrently — serialize
                    // and fully buffer. Keeping the EntryStream alive would hold
                    // the shared stream mid-read.
                    lock (_lock)
                    {
                        // After Dispose, uncached entries throw, while cached entries can still be
                        // served.
                        if (_disposed) throw new ObjectDisposedException(nameof(ArchiveImageSource));
                        var ms = new MemoryStream((int)Math.Clamp(len, 0L, 64_000_000L));
                        using var es = entry.OpenEntryStream();
                        es.CopyTo(ms);
                        // Rewinds after the copy so the caller reads from the start.
                        ms.Position = 0;
                        return ms;
                    }
                },
            };
        }
    }

    /// <summary>
    /// The flag check makes repeated calls harmless. Holding the lock means Dispose waits for any
    /// extraction in progress.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _archive.Dispose();
        }
    }
}

/// <summary>Natural comparison: "img2" sorts before "img10".</summary>
internal sealed class NaturalComparer : IComparer<string?>
{
    public static readonly NaturalComparer Instance = new();

    /// <summary>
    /// Nulls sort before any string. Digit runs compare by numeric value: leading zeros are
    /// stripped, then the run lengths are compared, then the digits ordinally. So "img2" against
    /// "img10" compares "2" with "10", and the shorter run sorts first. Other characters compare
    /// case-insensitively through ToUpperInvariant.
    /// </summary>
    public int Compare(string? a, string? b)
    {
        if (a == null) return b == null ? 0 : -1;
        if (b == null) return 1;
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            char ca = a[i], cb = b[j];
            if (char.IsDigit(ca) && char.IsDigit(cb))
            {
                int si = i, sj = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                // "007" and "7" both reduce to "7" and count as equal, so the scan continues past
                // the run.
                var na = a.Substring(si, i - si).TrimStart('0');
                var nb = b.Substring(sj, j - sj).TrimStart('0');
                if (na.Length != nb.Length)
                    return na.Length - nb.Length;
                int c = string.CompareOrdinal(na, nb);
                if (c != 0) return c;
            }
            else
            {
                int c = char.ToUpperInvariant(ca).CompareTo(char.ToUpperInvariant(cb));
                if (c != 0) return c;
                i++; j++;
            }
        }
        // When one string runs out first, the one with less left over sorts first, so "img"
        // precedes "img2". If both end together, an ordinal comparison keeps the result
        // deterministic: "a01" against "a1" compares '0' with '1', so a01 comes first.
        int lenDiff = (a.Length - i) - (b.Length - j);
        if (lenDiff != 0) return lenDiff;
        return string.CompareOrdinal(a, b);
    }
}
