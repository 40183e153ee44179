using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;

namespace CybeVo.Infrastructure.Storage;

/// <summary>
/// Compresses, then encrypts when a key is given, each chunk on its way into the inner store, and
/// undoes both on the way out. Chunks keep the hash of their plain bytes, so dedup still works.
/// </summary>
public sealed class TransformingChunkStore : IChunkStore
{
    private readonly IChunkStore _inner;
    private readonly ICompressor _compressor;
    private readonly IEncryptor? _encryptor;

    public TransformingChunkStore(IChunkStore inner, ICompressor compressor, IEncryptor? encryptor = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _compressor = compressor ?? throw new ArgumentNullException(nameof(compressor));
        _encryptor = encryptor;
    }

    public bool Exists(string hash) => _inner.Exists(hash);

    public void Put(string hash, ReadOnlySpan<byte> data)
    {
        var compressed = _compressor.Compress(data);
        _inner.Put(hash, _encryptor is null ? compressed : _encryptor.Encrypt(compressed));
    }

    public byte[] Get(string hash)
    {
        var stored = _inner.Get(hash);
        return _compressor.Decompress(_encryptor is null ? stored : _encryptor.Decrypt(stored));
    }

    public IEnumerable<StoredChunk> EnumerateStored() => _inner.EnumerateStored();

    public bool Delete(string hash) => _inner.Delete(hash);
}
