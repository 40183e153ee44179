namespace CybeVo.Infrastructure.Engine;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;

/// <summary>
/// Proves a snapshot is restorable by re-hashing every chunk it references from the
/// store and comparing to the expected hash.
///
/// <para>If a buggy write ever produced wrong bytes for a chunk, this check catches
/// it instead of letting it restore silently.</para>
///
/// <para>Verify operates only on chunk data. For encrypted repositories the
/// caller supplies the correctly-configured <see cref="IChunkStore"/>
/// (<see cref="IChunkStore.Get"/> transparently decrypts).</para>
/// </summary>
public sealed class Verifier : IVerifier
{
    private readonly IChunkStore _store;
    private readonly IHasher _hasher;
    private readonly ICatalog _catalog;

    public Verifier(IChunkStore store, IHasher hasher, ICatalog catalog)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    public VerifyReport Verify(string snapshotId,
                               IProgress<int>? progress = null,
                               IProgress<ProgressInfo>? detail = null,
                               CancellationToken cancellationToken = default)
    {
        var snapshot = _catalog.ListSnapshots().FirstOrDefault(s => s.Id == snapshotId)
            ?? throw new InvalidOperationException($"snapshot not found: {snapshotId}");

        // Distinct chunks (dedup means many files share chunks).
        var chunks = snapshot.Files.SelectMany(f => f.ChunkHashes).Distinct().ToList();

        var corrupt = new List<string>();
        var missing = new List<string>();
        // An empty snapshot checks nothing and reports zero chunks with no corrupt or missing
        // entries.
        int checkedCount = 0;
        foreach (var hash in chunks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            checkedCount++;
            // Progress counts chunks attempted and is reported before the check, so the last
            // report equals the distinct chunk count.
            progress?.Report(checkedCount);
            detail?.Report(new ProgressInfo(checkedCount, hash, 0, 0));
            // Existence is tested first, so an absent chunk is reported as missing, never as
            // corrupt.
            if (!_store.Exists(hash)) { missing.Add(hash); continue; }
            byte[] data;
            try
            {
                data = _store.Get(hash);
            }
            catch
            {
                // Unreadable or undecryptable: it can't be proven restorable, so it
                // counts as corrupt rather than aborting the verify.
                corrupt.Add(hash);
                continue;
            }
            // This is plain string equality, so the hasher's output must be spelled exactly as the
            // catalog hashes are, including letter case.
            if (_hasher.Hash(data) != hash) corrupt.Add(hash);
        }

        // The total is the distinct count, so a chunk shared by ten files is checked and counted
        // once.
        return new VerifyReport(snapshotId, chunks.Count, corrupt, missing);
    }
}
