using System.IO.Compression;
using CybeVo.Core.Abstractions;

namespace CybeVo.Infrastructure.Compression;

/// <summary>
/// <see cref="ICompressor"/> backed by the built-in <see cref="DeflateStream"/>: no external
/// dependencies, works on every runtime.
/// </summary>
public sealed class DeflateCompressor : ICompressor
{
    /// <inheritdoc />
    public byte[] Compress(ReadOnlySpan<byte> data)
    {
        using var output = new MemoryStream();
        // The stream must be disposed before ToArray so the final deflate block is flushed into
        // output; leaveOpen keeps output readable after that.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(data);
        return output.ToArray();
    }

    /// <inheritdoc />
    public byte[] Decompress(ReadOnlySpan<byte> data)
    {
        try
        {
            // DeflateStream needs a Stream, so the span is copied into an array once per call.
            using var input = new MemoryStream(data.ToArray());
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            deflate.CopyTo(output);
            return output.ToArray();
        }
        catch (InvalidDataException)
        {
            // A deflate failure on a backup chunk is almost always a passphrase problem: chunks from
            // an encrypted repository that are tried with the wrong key (or none) land here.
            throw new InvalidOperationException(
                "The backup chunk could not be read. If this repository is encrypted, the passphrase is missing or wrong.");
        }
    }
}
