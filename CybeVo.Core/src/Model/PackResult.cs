/*
 * Immutable summary of packed chunks and bytes, the pack id, and remaining counts.
 */
namespace CybeVo.Core.Model;

public sealed record PackResult(int ChunksPacked, long BytesPacked, string PackId, int PacksTotal, int LooseRemaining);
