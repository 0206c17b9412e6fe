namespace ImgView.Core;

/// <summary>Centered prefetch over an <see cref="IImageSource"/> (natural dimensions only).</summary>
internal sealed class PrefetchCache : IDisposable
{
    /// <summary>
    /// Prefetch loads this many neighbours on each side of the center, and eviction never drops an
    /// entry inside that band.
    /// </summary>
    private const int Radius = 2;
    /// <summary>
    /// With Radius 2 the band holds 5 entries, so up to 2 more outside the band survive before
    /// eviction starts.
    /// </summary>
    private const int Capacity = 7;
    private IImageSource _source;
    private readonly Dictionary<int, Task<LoadedImage>> _cache = new();

    public PrefetchCache(IImageSource source) { _source = source; }

    /// <summary>Rebind to a new source, discarding all in-flight loads for the old one
    /// (e.g. after switching archives) without disposing the shared instance.</summary>
    public void Reset(IImageSource source)
    {
        // Observe failures so a faulted task is consumed even if never claimed.
        foreach (var t in _cache.Values) Observe(t);
        _cache.Clear();
        _source = source;
    }

    /// <summary>
    /// The continuation reads the Exception so a faulted task that is dropped still counts as
    /// observed. Canceled and successful tasks are left alone.
    /// </summary>
    private static void Observe(Task task) => task.ContinueWith(
        t => t.Exception, TaskContinuationOptions.NotOnRanToCompletion
        | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

    public Task<LoadedImage> GetAsync(int index)
    {
        // A faulted or canceled entry is replaced, so a failed load is retried on the next request
        // rather than returned again.
        if (!_cache.TryGetValue(index, out var task) || task.IsFaulted || task.IsCanceled)
        {
            if (task != null) Observe(task);
            task = StartLoad(index);
            _cache[index] = task;
        }
        return task;
    }

    public void Prefetch(int center)
    {
        for (int i = center - Radius; i <= center + Radius; i++)
        {
            // Indices outside the source and indices already cached are skipped, so an existing
            // load is never restarted.
            if (i < 0 || i >= _source.Count || _cache.ContainsKey(i)) continue;
            _cache[i] = StartLoad(i);
        }
        Evict(center);
    }

    /// <summary>Drop any cached load for <paramref name="removed"/> (its entry was removed)
    /// so a stale task cannot flash back, and re-key higher indices left by the shift.</summary>
    public void RemoveIndex(int removed)
    {
        // The dictionary is rebuilt separately because changing keys while iterating _cache would
        // invalidate the enumeration.
        var next = new Dictionary<int, Task<LoadedImage>>();
        foreach (var kv in _cache)
        {
            if (kv.Key == removed) Observe(kv.Value);
            else next[kv.Key > removed ? kv.Key - 1 : kv.Key] = kv.Value;
        }
        _cache.Clear();
        foreach (var kv in next) _cache[kv.Key] = kv.Value;
    }

    private Task<LoadedImage> StartLoad(int index)
    {
        // Open and Length are read here, before Task.Run, so the load uses this item even if the
        // source changes afterwards.
        var item = _source[index]; // capture so a later swap cannot redirect an in-flight load
        var open = item.Open;
        var len = item.Length;
        return Task.Run(() =>
        {
            var loaded = ImageLoader.Load(open, false);
            loaded.FileBytes = len;
            return loaded;
        });
    }

    private void Evict(int center)
    {
        if (_cache.Count <= Capacity) return;
        // Entries are visited farthest-first, so the loads closest to the center are kept.
        foreach (var k in _cache.Keys.OrderByDescending(k => Math.Abs(k - center)).ToList())
        {
            if (_cache.Count <= Capacity) return;
            // In-band entries are never evicted, so the count can stay above Capacity if every
            // entry is within Radius.
            if (Math.Abs(k - center) <= Radius) continue;
            Observe(_cache[k]);
            _cache.Remove(k);
        }
    }

    public void Dispose()
    {
        foreach (var t in _cache.Values) Observe(t);
        _cache.Clear();
    }
}
