using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;

namespace CybeVo.Infrastructure.Storage;

/// <summary>
/// An encrypted set opened without its passphrase. Listing, checking and deleting chunks need no
/// key, so they pass through; reading or writing chunk data fails with a clear message.
/// </summary>
public sealed class LockedChunkStore : IChunkStore
{
    private const string Message = "This backup is encrypted. Enter its passphrase to read or write backup data.";

    private readonly IChunkStore _inner;

    public LockedChunkStore(IChunkStore inner) => _inner = inner ?? throw new ArgumentNullException(nameof(inner));

    public bool Exists(string hash) => _inner.Exists(hash);

    public void Put(string hash, ReadOnlySpan<byte> data) => throw new InvalidOperationException(Message);

    public byte[] Get(string hash) => throw new InvalidOperationException(Message);

    public IEnumerable<StoredChunk> EnumerateStored() => _inner.EnumerateStored();

    public bool Delete(string hash) => _inner.Delete(hash);
}
