using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;

namespace CybeVo.Infrastructure.Storage;

/// <summary>
/// Stores each chunk as one file under <c>chunks/&lt;first two hash characters&gt;/&lt;hash&gt;</c>,
/// and, once <see cref="Pack"/> has run, many chunks per file under <c>&lt;repo&gt;/packs</c>.
/// Every read, delete and listing sees loose and packed chunks alike.
/// </summary>
/// <remarks>
/// A pack is <c>&lt;id&gt;.pack</c> (the chunks end to end) with <c>&lt;id&gt;.idx</c> beside it, one
/// "hash offset length" line per chunk. Deleting a packed chunk drops its index line; the pack
/// file itself goes once no line is left, and <see cref="Compact"/> frees the bytes of the rest.
/// </remarks>
public sealed class FileSystemChunkStore : IChunkStore
{
    private readonly string _dir;
    private readonly string _packsDir;
    private readonly object _gate = new();
    private readonly Dictionary<string, PackEntry> _packed = new(StringComparer.Ordinal);

    private sealed record PackEntry(string PackId, long Offset, int Length);

    public FileSystemChunkStore(string chunksDir)
    {
        _dir = Path.GetFullPath(chunksDir ?? throw new ArgumentNullException(nameof(chunksDir)));
        _packsDir = Path.Combine(Path.GetDirectoryName(_dir)!, "packs");
        Directory.CreateDirectory(_dir);
        if (Directory.Exists(_packsDir))
            foreach (var idx in Directory.EnumerateFiles(_packsDir, "*.idx"))
                foreach (var (hash, entry) in ReadIndex(idx))
                    _packed[hash] = entry;
    }

    /// <summary>Chunks held in packs, counted once each.</summary>
    public int PackedChunkCount { get { lock (_gate) return _packed.Count; } }

    private string LoosePath(string hash) => Path.Combine(_dir, hash.Length > 2 ? hash[..2] : "_", hash);

    public bool Exists(string hash)
    {
        // A packed chunk whose pack file is gone is not held, whatever the index says.
        lock (_gate)
            if (_packed.TryGetValue(hash, out var entry) && File.Exists(PackPath(entry.PackId))) return true;
        return File.Exists(LoosePath(hash));
    }

    public void Put(string hash, ReadOnlySpan<byte> data)
    {
        if (Exists(hash)) return;
        var path = LoosePath(hash);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written under a .tmp name and moved into place, so a crash never leaves a short chunk
        // under its real name.
        var temp = path + ".tmp";
        using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            fs.Write(data);
        File.Move(temp, path, overwrite: true);
    }

    public byte[] Get(string hash)
    {
        var path = LoosePath(hash);
        if (File.Exists(path)) return File.ReadAllBytes(path);
        PackEntry? entry;
        lock (_gate) _packed.TryGetValue(hash, out entry);
        if (entry is null) throw new FileNotFoundException($"chunk {hash} is missing from the store");
        using var fs = new FileStream(PackPath(entry.PackId), FileMode.Open, FileAccess.Read, FileShare.Read);
        var data = new byte[entry.Length];
        fs.Position = entry.Offset;
        fs.ReadExactly(data);
        return data;
    }

    public IEnumerable<StoredChunk> EnumerateStored()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(_dir, "*", SearchOption.AllDirectories))
        {
            if (file.EndsWith(".tmp", StringComparison.Ordinal)) continue;
            long size;
            try { size = new FileInfo(file).Length; } catch (IOException) { continue; }
            var hash = Path.GetFileName(file);
            seen.Add(hash);
            yield return new StoredChunk(hash, size);
        }
        List<KeyValuePair<string, PackEntry>> packed;
        lock (_gate) packed = _packed.ToList();
        foreach (var (hash, entry) in packed)
            if (!seen.Contains(hash))
                yield return new StoredChunk(hash, entry.Length);
    }

    public bool Delete(string hash)
    {
        var deleted = false;
        var path = LoosePath(hash);
        if (File.Exists(path))
        {
            File.Delete(path);
            deleted = true;
        }
        lock (_gate)
        {
            if (!_packed.Remove(hash, out var entry)) return deleted;
            var left = _packed.Where(p => p.Value.PackId == entry.PackId).ToList();
            if (left.Count == 0)
            {
                File.Delete(PackPath(entry.PackId));
                File.Delete(IndexPath(entry.PackId));
            }
            else
            {
                WriteIndex(IndexPath(entry.PackId), left);
            }
        }
        return true;
    }

    /// <summary>
    /// Bundles every loose chunk into one new pack, then deletes the loose files it copied.
    /// </summary>
    public PackResult Pack()
    {
        lock (_gate)
        {
            var loose = Directory.EnumerateFiles(_dir, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".tmp", StringComparison.Ordinal))
                .Where(f => !_packed.ContainsKey(Path.GetFileName(f)))
                .ToList();
            if (loose.Count == 0)
                return new PackResult(0, 0, "", CountPacks(), 0);

            var packId = NewPackId();
            var entries = WritePack(packId, loose.Select(f => (Path.GetFileName(f), File.ReadAllBytes(f))));
            var remaining = 0;
            foreach (var file in loose)
            {
                try { File.Delete(file); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { remaining++; }
            }
            return new PackResult(entries.Count, entries.Sum(e => (long)e.Value.Length), packId, CountPacks(), remaining);
        }
    }

    /// <summary>
    /// Copies the chunks still listed in each pack that also holds deleted ones into a new pack,
    /// then removes the old pack, so a prune frees the bytes of the packed chunks it deleted.
    /// </summary>
    public void Compact()
    {
        lock (_gate)
        {
            foreach (var group in _packed.GroupBy(p => p.Value.PackId).ToList())
            {
                var path = PackPath(group.Key);
                if (!File.Exists(path) || new FileInfo(path).Length == group.Sum(p => (long)p.Value.Length)) continue;
                var packId = NewPackId();
                using (var old = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    WritePack(packId, group.OrderBy(p => p.Value.Offset).Select(p =>
                    {
                        var data = new byte[p.Value.Length];
                        old.Position = p.Value.Offset;
                        old.ReadExactly(data);
                        return (p.Key, data);
                    }));
                // The new index is in place before the old one goes, so each chunk stays readable.
                File.Delete(IndexPath(group.Key));
                File.Delete(path);
            }
        }
    }

    private static string NewPackId() => DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Writes the chunks end to end as pack <paramref name="packId"/> with its index. Called under the gate.</summary>
    private List<KeyValuePair<string, PackEntry>> WritePack(string packId, IEnumerable<(string Hash, byte[] Data)> chunks)
    {
        Directory.CreateDirectory(_packsDir);
        var entries = new List<KeyValuePair<string, PackEntry>>();
        long offset = 0;
        using (var pack = new FileStream(PackPath(packId) + ".tmp", FileMode.CreateNew, FileAccess.Write))
        {
            foreach (var (hash, data) in chunks)
            {
                pack.Write(data);
                entries.Add(new(hash, new PackEntry(packId, offset, data.Length)));
                offset += data.Length;
            }
        }
        // The pack is complete on disk before its index names it, and the index is in place
        // before any loose copy goes, so a chunk is always readable from one of the two.
        File.Move(PackPath(packId) + ".tmp", PackPath(packId));
        WriteIndex(IndexPath(packId), entries);
        foreach (var (hash, entry) in entries) _packed[hash] = entry;
        return entries;
    }

    private int CountPacks() => Directory.Exists(_packsDir) ? Directory.EnumerateFiles(_packsDir, "*.pack").Count() : 0;

    private string PackPath(string packId) => Path.Combine(_packsDir, packId + ".pack");

    private string IndexPath(string packId) => Path.Combine(_packsDir, packId + ".idx");

    private static IEnumerable<(string Hash, PackEntry Entry)> ReadIndex(string idx)
    {
        var packId = Path.GetFileNameWithoutExtension(idx);
        foreach (var line in File.ReadAllLines(idx))
        {
            var parts = line.Split(' ');
            if (parts.Length == 3 && long.TryParse(parts[1], out var offset) && int.TryParse(parts[2], out var length))
                yield return (parts[0], new PackEntry(packId, offset, length));
        }
    }

    private static void WriteIndex(string idx, IEnumerable<KeyValuePair<string, PackEntry>> entries)
    {
        File.WriteAllLines(idx + ".tmp", entries.Select(e => $"{e.Key} {e.Value.Offset} {e.Value.Length}"));
        File.Move(idx + ".tmp", idx, overwrite: true);
    }
}
