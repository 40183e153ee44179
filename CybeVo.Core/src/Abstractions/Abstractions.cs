/*
 * Declares the contracts of a backup program: file-level backup, restore and verification of
 * snapshots by id, catalogs of snapshots and volume images, chunk storage keyed by a hash string,
 * and the chunking, hashing, compression and encryption steps. It also covers drive lookup,
 * whole-volume imaging through sources and targets, and a license gate. Backup, restore and verify
 * each take an optional integer progress reporter, an optional detailed ProgressInfo reporter and
 * a cancellation token.
 */
using CybeVo.Core.Model;

namespace CybeVo.Core.Abstractions;

public interface IBackupEngine
{
    BackupResult Backup(string sourceRoot, BackupOptions? options = null, IProgress<int>? progress = null, IProgress<ProgressInfo>? detail = null, CancellationToken cancellationToken = default);
}

public interface IRestoreEngine
{
    int Restore(string snapshotId, string destinationRoot, string? pathFilter = null, IProgress<int>? progress = null, IProgress<ProgressInfo>? detail = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Restores only the listed relative paths from a snapshot, unlike Restore, which takes a
    /// single optional path filter.
    /// </summary>
    int RestoreFiles(
        string snapshotId,
        string destinationRoot,
        IReadOnlyCollection<string> relativePaths,
        IProgress<int>? progress = null,
        IProgress<ProgressInfo>? detail = null,
        CancellationToken cancellationToken = default);
}

public interface ICatalog
{
    void AddSnapshot(Snapshot snapshot);

    IReadOnlyList<Snapshot> ListSnapshots();

    IReadOnlyList<FileEntry> Find(string query);

    bool RemoveSnapshot(string id);
}

public interface IChunkStore
{
    bool Exists(string hash);

    void Put(string hash, ReadOnlySpan<byte> data);

    byte[] Get(string hash);

    /// <summary>
    /// Lists the chunks held in the store as StoredChunk values, rather than looking one up by
    /// hash.
    /// </summary>
    IEnumerable<StoredChunk> EnumerateStored();

    bool Delete(string hash);
}

public interface IChunker
{
    IEnumerable<byte[]> Split(Stream source);
}

public interface ICompressor
{
    byte[] Compress(ReadOnlySpan<byte> data);

    byte[] Decompress(ReadOnlySpan<byte> data);
}

public interface IDriveResolver
{
    /// <summary>
    /// Describe turns a full path into a DriveReference, which Resolve maps to a DriveResolution.
    /// </summary>
    DriveReference Describe(string fullPath);

    DriveResolution Resolve(DriveReference reference);

    IReadOnlyList<DriveSnapshot> ListDrives();
}

public interface IEncryptor
{
    byte[] Encrypt(ReadOnlySpan<byte> plaintext);

    byte[] Decrypt(ReadOnlySpan<byte> ciphertext);
}

public interface IHasher
{
    string Hash(ReadOnlySpan<byte> data);
}

public interface IImageCatalog
{
    void AddImage(VolumeSnapshot image);

    IReadOnlyList<VolumeSnapshot> ListImages();
}

public interface IImageEngine
{
    /// <summary>Progress reports the bytes read so far, as RestoreImage reports the bytes written.</summary>
    VolumeImageResult Image(IVolumeSource source, CancellationToken cancellationToken = default, IProgress<long>? progress = null);

    /// <summary>
    /// As in Image, progress follows the cancellation token, so named arguments avoid mistakes.
    /// </summary>
    void RestoreImage(string imageId, IVolumeTarget target, CancellationToken cancellationToken = default, IProgress<long>? progress = null);
}

public interface IVerifier
{
    VerifyReport Verify(string snapshotId, IProgress<int>? progress = null, IProgress<ProgressInfo>? detail = null, CancellationToken cancellationToken = default);
}

public interface ILicenseGate
{
    string Edition { get; }

    bool CanBackup { get; }

    bool CanRestore { get; }
}

/// <summary>
/// License gate that reports the edition Unrestricted and permits both backup and restore on every
/// call.
/// </summary>
public sealed class UnrestrictedLicenseGate : ILicenseGate
{
    public string Edition => "Unrestricted";

    public bool CanBackup => true;

    public bool CanRestore => true;
}

public interface IVssSnapshotProvider
{
    /// <summary>
    /// The returned scope is disposable, so callers dispose it once they have finished reading its
    /// Source.
    /// </summary>
    IVolumeSnapshotScope CreateSnapshot(string volume);
}

public interface IVolumeSnapshotScope : IDisposable
{
    IVolumeSource Source { get; }
}

public interface IVolumeReadOutcome
{
    bool TruncatedTail { get; }
}

public interface IVolumeSource
{
    string Id { get; }

    long Length { get; }

    Stream OpenRead();
}

public interface IVolumeTarget
{
    Stream OpenWrite();
}
