namespace CybeVo.Infrastructure.Crypto;

/// <summary>
/// Seals secrets for at-rest storage with a machine-/user-bound protection.
/// </summary>
public interface ISecretProtector
{
    /// <summary>Returns an opaque protected blob for the plaintext secret.</summary>
    byte[] Protect(byte[] plaintext);

    /// <summary>Restores the secret from a blob produced by <see cref="Protect"/>.</summary>
    byte[] Unprotect(byte[] protectedData);
}
