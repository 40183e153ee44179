/*
 * Produces the lowercase hexadecimal SHA-256 digest of a byte span, always 64 characters.
 */
namespace CybeVo.Infrastructure.Hashing;

using System;
using System.Security.Cryptography;
using CybeVo.Core.Abstractions;

public sealed class Sha256Hasher : IHasher
{
    public string Hash(ReadOnlySpan<byte> data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
