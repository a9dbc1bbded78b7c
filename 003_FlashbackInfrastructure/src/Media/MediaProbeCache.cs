/*
 * Remembers results of probing media files so an unchanged file is probed once, keeping at most
 * 256 results in least-recently-used order. A key joins the kind, full path, size and last-write
 * time, so a changed file misses the cache. GetOrProbeAsync looks the key up, runs the probe on a
 * miss and stores the result only if the file still matches afterwards; one lock guards the
 * dictionary and the recency list together.
 */
using System.Globalization;

namespace Flashback.Infrastructure.Media;

internal static class MediaProbeCache
{
    internal const int Capacity = 256;
    private static readonly object Gate = new();
    /// <summary>
    /// Paths compare case-insensitively; the list runs from least to most recently used, and each
    /// dictionary value is its list node, so both update without searching.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<Entry>> Entries = new(StringComparer.OrdinalIgnoreCase);
    private static readonly LinkedList<Entry> Order = new();

    internal static int Count
    {
        get
        {
            lock (Gate)
            {
                return Entries.Count;
            }
        }
    }

    internal static async Task<T> GetOrProbeAsync<T>(
        string kind,
        string path,
        Func<Task<T>> probeAsync,
        Func<T, bool> shouldCache)
    {
        ArgumentNullException.ThrowIfNull(probeAsync);
        ArgumentNullException.ThrowIfNull(shouldCache);

        if (!TryCreateKey(kind, path, out var key))
        {
            // A missing or unreadable file is probed every time and never cached.
            return await probeAsync().ConfigureAwait(false);
        }

        // A hit stored under another result type counts as a miss and is probed again.
        if (TryGet(key, out var cached) && cached is T value)
        {
            return value;
        }

        // Concurrent misses for one key each run the probe, and the later Add replaces the earlier
        // entry.
        var probed = await probeAsync().ConfigureAwait(false);
        // The key is rebuilt after probing, so a file whose size or write time changed meanwhile
        // is not cached under its old key.
        if (shouldCache(probed) &&
            TryCreateKey(kind, path, out var completedKey) &&
            string.Equals(key, completedKey, StringComparison.OrdinalIgnoreCase))
        {
            Add(key, probed!);
        }
        return probed;
    }

    internal static void Clear()
    {
        lock (Gate)
        {
            Entries.Clear();
            Order.Clear();
        }
    }

    internal static bool TryCreateKey(string kind, string path, out string key)
    {
        key = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            var full = new FileInfo(Path.GetFullPath(path));
            if (!full.Exists)
            {
                return false;
            }

            Span<string> parts =
            [
                kind,
                full.FullName,
                full.Length.ToString(CultureInfo.InvariantCulture),
                full.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)
            ];
            // The null character separates the parts, keeping kind, path, size and time from
            // running into each other.
            key = string.Join('\0', parts);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is ArgumentException ||
            exception is NotSupportedException)
        {
            return false;
        }
    }

    private static bool TryGet(string key, out object? value)
    {
        lock (Gate)
        {
            if (!Entries.TryGetValue(key, out var node))
            {
                value = null;
                return false;
            }

            // Moving the node to the end marks it most recently used.
            Order.Remove(node);
            Order.AddLast(node);
            value = node.Value.Value;
            return true;
        }
    }

    private static void Add(string key, object value)
    {
        lock (Gate)
        {
            if (Entries.Remove(key, out var existing))
            {
                Order.Remove(existing);
            }

            var node = Order.AddLast(new Entry(key, value));
            Entries[key] = node;
            // Entries beyond the capacity are evicted from the front, the least recently used.
            while (Entries.Count > Capacity && Order.First is { } oldest)
            {
                Order.RemoveFirst();
                Entries.Remove(oldest.Value.Key);
            }
        }
    }

    private sealed record Entry(string Key, object Value);
}
