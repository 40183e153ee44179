namespace CybeVo.Infrastructure.Crypto;

using System;
using System.Security.Cryptography;
using CybeVo.Core.Abstractions;

/// <summary>
/// AES-256-GCM chunk encryption.
///
/// <para>Each chunk is encrypted independently with a fresh random 12-byte nonce.
/// GCM's authentication tag means a tampered or wrong-key chunk fails
/// <see cref="Decrypt"/> loudly instead of returning garbage — so <c>verify</c> still
/// catches corruption.</para>
///
/// Wire format per chunk: <c>nonce(12) || tag(16) || ciphertext</c>.
/// </summary>
public sealed class AesGcmEncryptor : IEncryptor
{
    /// <summary>Nonce length in bytes (the recommended 96-bit GCM nonce size).</summary>
    private const int NonceSize = 12;

    /// <summary>Authentication tag length in bytes (the full 128-bit tag).</summary>
    private const int TagSize = 16;

    /// <summary>Required key length in bytes for AES-256.</summary>
    public const int KeySize = 32;

    private readonly byte[] _key;

    /// <param name="key">A 32-byte (256-bit) AES key.</param>
    /// <exception cref="ArgumentNullException"><paramref name="key"/> is null.</exception>
    /// <exception cref="ArgumentException">Key is not <see cref="KeySize"/> bytes.</exception>
    public AesGcmEncryptor(byte[] key)
    {
        if (key is null) throw new ArgumentNullException(nameof(key));
        if (key.Length != KeySize) throw new ArgumentException($"key must be {KeySize} bytes (AES-256)", nameof(key));
        // The key is copied, so later changes to the caller's array do not alter this encryptor's
        // key.
        _key = (byte[])key.Clone();
    }

    /// <inheritdoc />
    public byte[] Encrypt(ReadOnlySpan<byte> plaintext)
    {
        // A new nonce on every call is required, because reusing one under the same key breaks
        // GCM. As a result, equal chunks produce different blobs.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        // The tag size given here must match the one used in Decrypt, and the tag buffer length.
        using (var gcm = new AesGcm(_key, TagSize))
            gcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // Pack as nonce || tag || ciphertext.
        var blob = new byte[NonceSize + TagSize + ciphertext.Length];
        // These offsets must mirror Decrypt. A 1,000-byte chunk becomes 12 + 16 + 1,000 = 1,028
        // bytes.
        Buffer.BlockCopy(nonce, 0, blob, 0, NonceSize);
        Buffer.BlockCopy(tag, 0, blob, NonceSize, TagSize);
        Buffer.BlockCopy(ciphertext, 0, blob, NonceSize + TagSize, ciphertext.Length);
        return blob;
    }

    /// <inheritdoc />
    public byte[] Decrypt(ReadOnlySpan<byte> ciphertext)
    {
        // 28 bytes is the minimum; a blob of exactly 28 bytes decrypts to an empty chunk.
        if (ciphertext.Length < NonceSize + TagSize)
            throw new ArgumentException("ciphertext too short to contain nonce + tag", nameof(ciphertext));

        byte[] nonce = ciphertext.Slice(0, NonceSize).ToArray();
        byte[] tag = ciphertext.Slice(NonceSize, TagSize).ToArray();
        byte[] body = ciphertext.Slice(NonceSize + TagSize).ToArray();
        var plaintext = new byte[body.Length];

        using (var gcm = new AesGcm(_key, TagSize))
            gcm.Decrypt(nonce, body, tag, plaintext);   // throws AuthenticationTagMismatchException on tamper

        return plaintext;
    }
}
