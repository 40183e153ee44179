namespace CybeVo.Infrastructure.Crypto;

using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// <see cref="ISecretProtector"/> backed by Windows DPAPI — the repository
/// passphrase is encrypted under the current user's secret by default, so it is
/// never stored in readable form.
///
/// <para>Windows-only via <c>[SupportedOSPlatform]</c>.</para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>Fixed entropy scopes the blob to this application: a blob lifted out of
    /// our file can't be unprotected by an unrelated DPAPI caller holding the same
    /// user/machine secret.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CybeVo.Passphrase.v1");

    /// <summary>
    /// Scope is fixed per instance, and Protect and Unprotect both use it with the same entropy.
    /// Changing the entropy string makes every existing blob fail to unprotect, which the
    /// passphrase store's TryGet then reports as no stored passphrase.
    /// </summary>
    private readonly DataProtectionScope _scope;

    /// <summary>Current-user DPAPI by default. Pass
    /// <see cref="DataProtectionScope.LocalMachine"/> for a blob any account on this
    /// machine can unprotect.</summary>
    public DpapiSecretProtector(DataProtectionScope scope = DataProtectionScope.CurrentUser)
        => _scope = scope;

    /// <inheritdoc />
    public byte[] Protect(byte[] plaintext)
        => ProtectedData.Protect(plaintext, Entropy, _scope);

    /// <inheritdoc />
    public byte[] Unprotect(byte[] protectedData)
        => ProtectedData.Unprotect(protectedData, Entropy, _scope);
}
