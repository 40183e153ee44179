using System;
using System.Collections.Generic;

namespace CybeVo.Core.Model;

/// <summary>A piece of file data, addressed by its hash.</summary>
public sealed record Chunk(string Hash, long Length);

/// <summary>One file: its relative path, length, modification time and chunk hashes.</summary>
public sealed record FileEntry(
    string RelativePath,
    long Length,
    DateTime ModifiedUtc,
    IReadOnlyList<string> ChunkHashes);
