using System.Diagnostics;
using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;

namespace CybeVo.Infrastructure.Imaging;

/// <summary>
/// Block-level imaging: the volume stream is cut into blocks, only blocks the store lacks are
/// written, and the block list is recorded as a <see cref="VolumeSnapshot"/>.
/// </summary>
public sealed class ImageEngine : IImageEngine
{
    private readonly IChunkStore _store;
    private readonly IChunker _chunker;
    private readonly IHasher _hasher;
    private readonly IImageCatalog _images;

    public ImageEngine(IChunkStore store, IChunker chunker, IHasher hasher, IImageCatalog images)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _chunker = chunker ?? throw new ArgumentNullException(nameof(chunker));
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        _images = images ?? throw new ArgumentNullException(nameof(images));
    }

    public VolumeImageResult Image(IVolumeSource source, CancellationToken cancellationToken = default, IProgress<long>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        var sw = Stopwatch.StartNew();
        var hashes = new List<string>();
        long total = 0, stored = 0;
        var blocksStored = 0;
        using (var stream = source.OpenRead())
        {
            // Hashes are kept in chunker order with repeats, so a block that occurs twice is
            // stored once but listed twice.
            foreach (var block in _chunker.Split(stream))
            {
                // Checked once per block; blocks already put stay in the store after a cancel.
                cancellationToken.ThrowIfCancellationRequested();
                var hash = _hasher.Hash(block);
                // Only blocks new to the store count towards blocksStored and stored; total counts
                // every block, e.g. 3 blocks with 1 already present gives blocksStored 2.
                if (!_store.Exists(hash))
                {
                    _store.Put(hash, block);
                    blocksStored++;
                    stored += block.Length;
                }
                hashes.Add(hash);
                total += block.Length;
                // Reports cumulative bytes read, not bytes stored.
                progress?.Report(total);
            }
        }

        // Recorded only once every block is stored, so a canceled run leaves no image behind.
        var image = new VolumeSnapshot(NewId(), source.Id, DateTime.UtcNow, total, hashes);
        _images.AddImage(image);
        return new VolumeImageResult(image.Id, total, hashes.Count, blocksStored, stored, sw.Elapsed);
    }

    public void RestoreImage(string imageId, IVolumeTarget target, CancellationToken cancellationToken = default, IProgress<long>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        // An unknown id throws before the target is opened, so the target is not created or
        // truncated.
        var image = _images.ListImages().FirstOrDefault(i => i.Id == imageId)
            ?? throw new InvalidOperationException($"image not found: {imageId}");
        long written = 0;
        using var stream = target.OpenWrite();
        foreach (var hash in image.BlockHashes)
        {
            // A cancel here leaves a partly written target.
            cancellationToken.ThrowIfCancellationRequested();
            var block = _store.Get(hash);
            stream.Write(block);
            written += block.Length;
            progress?.Report(written);
        }
    }

    /// <summary>
    /// "img-", the UTC time to the second, then six hex digits of a new GUID so images taken in the
    /// same second differ.
    /// </summary>
    private static string NewId() => "img-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
}
