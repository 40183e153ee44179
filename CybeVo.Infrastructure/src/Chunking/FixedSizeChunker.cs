using CybeVo.Core.Abstractions;

namespace CybeVo.Infrastructure.Chunking;

/// <summary>
/// Simple fixed-size incremental chunker: emits consecutive buffers of <c>chunkSize</c>
/// bytes, with a smaller final chunk. Stands in for a real content-defined algorithm
/// while keeping the storage pipeline unchanged.
/// </summary>
public sealed class FixedSizeChunker : IChunker
{
    /// <summary>Size used by the default chunker.</summary>
    public const int DefaultChunkSize = 1 * 1024 * 1024; // 1 MiB

    private readonly int _chunkSize;

    /// <summary>
    /// Creates a chunker that splits a stream into <c>chunkSize</c>-byte pieces.
    /// </summary>
    /// <param name="chunkSize">Target size per chunk, in bytes. Must be positive.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="chunkSize"/> is not positive.</exception>
    public FixedSizeChunker(int chunkSize = DefaultChunkSize)
    {
        if (chunkSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(chunkSize), "chunk size must be positive");
        _chunkSize = chunkSize;
    }

    /// <inheritdoc />
    public IEnumerable<byte[]> Split(Stream source)
    {
        ArgumentNullException.ThrowIfNull(source);

        byte[] buffer = new byte[_chunkSize];
        int read;
        // Because Split is an iterator, the null check above runs on first enumeration, not when
        // Split is called. An empty stream yields no chunks.
        while ((read = ReadFully(source, buffer)) > 0)
        {
            if (read == buffer.Length)
            {
                // The same buffer is refilled on every pass, so each full chunk is cloned; without
                // this, chunks already handed out would change.
                yield return (byte[])buffer.Clone();
            }
            else
            {
                // A short read only happens at end of stream. For example, 2.5 MiB with 1 MiB
                // chunks yields 1 MiB, 1 MiB, then 0.5 MiB.
                var last = new byte[read];
                Array.Copy(buffer, last, read);
                yield return last;
            }
        }
    }

    // Read() may return fewer bytes than requested; keep reading until the buffer is
    // full or the stream is exhausted so every chunk (except the last) is exact.
    private static int ReadFully(Stream source, byte[] buffer)
    {
        int total = 0;
        int n;
        while (total < buffer.Length && (n = source.Read(buffer, total, buffer.Length - total)) > 0)
            total += n;
        return total;
    }
}
