namespace CybeVo.Core.Model;

/// <summary>One chunk in the chunk store and its size on disk.</summary>
public sealed record StoredChunk(string Hash, long SizeOnDisk);
