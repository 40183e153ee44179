namespace CybeVo.Infrastructure.Crypto;

using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Derives the 32-byte chunk key from a passphrase via PBKDF2-HMAC-SHA256.
///
/// <para>The chunk key is <b>not random</b> — it is recomputable from
/// passphrase + salt, so only the salt and iteration count need to be stored,
/// never the key itself.</para>
///
/// <para>The default iteration count is 200k — a speed/strength trade-off for
/// interactive use; raise it as appropriate for your threat model.</para>
/// </summary>
public static class PassphraseKeyDeriver
{
    /// <summary>Default PBKDF2 iteration count. Raise for stronger, slower unlocks.</summary>
    public const int DefaultIterations = 200_000;

    /// <summary>Derived key length in bytes (AES-256).</summary>
    public const int KeySize = 32;

    /// <summary>Required salt length in bytes.</summary>
    public const int SaltSize = 16;

    /// <summary>
    /// Derive the 32-byte key from a passphrase and salt using PBKDF2-HMAC-SHA256.
    /// Deterministic: the same passphrase + salt + iterations always yield the
    /// same key, which is what makes a passphrase-derived encrypted repository
    /// restorable later without storing any key material.
    /// </summary>
    /// <param name="passphrase">The secret passphrase (UTF-8 encoded for derivation).</param>
    /// <param name="salt">A <see cref="SaltSize"/>-byte salt, unique per repository.</param>
    /// <param name="iterations">PBKDF2 iteration count (default <see cref="DefaultIterations"/>).</param>
    /// <exception cref="ArgumentException">Empty passphrase or a salt shorter than <see cref="SaltSize"/>.</exception>
    public static byte[] DeriveKey(string passphrase, byte[] salt, int iterations = DefaultIterations)
    {
        // Only an empty passphrase is rejected; a whitespace-only passphrase is accepted.
        if (string.IsNullOrEmpty(passphrase)) throw new ArgumentException("passphrase is required", nameof(passphrase));
        // Longer salts are accepted and yield a different key. Iterations are not checked here;
        // Pbkdf2 itself rejects a count below one.
        if (salt is null || salt.Length < SaltSize)
            throw new ArgumentException($"salt must be at least {SaltSize} bytes", nameof(salt));

        // This overload encodes the passphrase as UTF-8. Changing the hash, KeySize or iteration
        // count gives a different key for the same passphrase, so existing chunks stop decrypting.
        // KeySize must match AesGcmEncryptor.KeySize.
        return Rfc2898DeriveBytes.Pbkdf2(
            passphrase, salt, iterations, HashAlgorithmName.SHA256, KeySize);
    }

    /// <summary>Generate a fresh random salt.</summary>
    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(SaltSize);
}
