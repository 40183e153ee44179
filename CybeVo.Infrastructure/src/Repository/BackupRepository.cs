using System.Security.Cryptography;
using System.Text.Json;
using CybeVo.Core;
using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;
using CybeVo.Infrastructure.Catalog;
using CybeVo.Infrastructure.Chunking;
using CybeVo.Infrastructure.Compression;
using CybeVo.Infrastructure.Crypto;
using CybeVo.Infrastructure.Drives;
using CybeVo.Infrastructure.Engine;
using CybeVo.Infrastructure.Hashing;
using CybeVo.Infrastructure.Imaging;
using CybeVo.Infrastructure.Storage;

namespace CybeVo.Infrastructure.Repository;

/// <summary>
/// One backup set. A set gets its own folder under the backup location, named
/// after the source, and carries its own key and chunk store so it can be
/// moved, shared or locked independently of every other set.
/// </summary>
public sealed class BackupRepository
{
    const string LegacyFolderName = "cybevo";
    const string RepoSuffix = ".vbackup";

    /// <summary>
    /// These bytes are encrypted into repo.json when a set is created and compared after decryption
    /// on every open, so changing them makes existing encrypted sets reject their correct
    /// passphrase.
    /// </summary>
    static readonly byte[] Canary = System.Text.Encoding.UTF8.GetBytes("cybevo-canary-v1");
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };

    readonly IChunkStore _store;
    readonly FileSystemChunkStore _packStore;

    /// <summary>
    /// Reduces a name to something that is safe to use as a folder or file
    /// name everywhere.
    /// </summary>
    public static string SanitizeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "backup";
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters become '-' and leading or trailing spaces, dots and dashes are
        // trimmed; on Windows "My:Docs." becomes "My-Docs".
        var cleaned = new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray())
            .Trim(' ', '.', '-');
        // A name made only of trimmed characters, such as "...", ends up as "backup".
        return cleaned.Length == 0 ? "backup" : cleaned;
    }

    /// <summary>
    /// Derives a set name from the path being backed up. A drive root becomes
    /// the drive's volume label when it has one — otherwise a drive letter and
    /// "drive".
    /// </summary>
    public static string DeriveSourceName(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            return "backup";

        if (sourcePath.StartsWith(@"\\.\", StringComparison.Ordinal)
            || sourcePath.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            // A raw device path — its last segment names it (e.g. \\.\PHYSICALDRIVE0).
            return SanitizeName(sourcePath.TrimEnd('\\', '/').Split('\\', '/').Last());
        }

        string full;
        try { full = Path.GetFullPath(sourcePath); }
        catch { return SanitizeName(sourcePath); }

        var root = Path.GetPathRoot(full);
        if (!string.IsNullOrEmpty(root)
            && string.Equals(root.TrimEnd('\\', '/'), full.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var label = new DriveResolver().Describe(full).VolumeLabel;
                if (!string.IsNullOrWhiteSpace(label))
                    return SanitizeName(label);
            }
            catch { }

            // "C:\" trims to "C" and yields "C-drive".
            var letter = root.TrimEnd('\\', '/', ':');
            return SanitizeName(string.IsNullOrEmpty(letter) ? "Drive" : letter + "-drive");
        }

        var trimmed = full.TrimEnd('\\', '/');
        var leaf = Path.GetFileName(trimmed);
        return SanitizeName(string.IsNullOrEmpty(leaf) ? "backup" : leaf);
    }

    /// <summary>
    /// Resolves which set folder a target path refers to.
    ///
    /// <para>Three shapes are accepted:
    /// <list type="bullet">
    ///   <item>The set folder itself (<c>D:\Backups\Laptop.vbackup</c>) — wins
    ///     even if it holds more than one set.</item>
    ///   <item>A backup location holding exactly one set — that set is used.</item>
    ///   <item>A backup location holding several sets — the source name picks
    ///     the set, and new sets go alongside it.</item>
    /// </list>
    /// With no source name an existing location must hold exactly one set.
    /// </para>
    /// </summary>
    public static string ResolveRepositoryRoot(string fullTarget, string? sourceName, bool createIfMissing)
    {
        // Checked first so an explicit set folder wins even when its subfolders also contain
        // repo.json.
        if (File.Exists(Path.Combine(fullTarget, "repo.json")))
            return fullTarget;

        var leaf = Path.GetFileName(fullTarget.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A set-named folder is accepted before it has repo.json, so Open creates the set in place
        // instead of nesting another set inside it.
        if (leaf.EndsWith(RepoSuffix, StringComparison.OrdinalIgnoreCase)
            || string.Equals(leaf, LegacyFolderName, StringComparison.OrdinalIgnoreCase))
        {
            return fullTarget;
        }

        var existing = new List<string>();
        if (Directory.Exists(fullTarget))
        {
            foreach (var dir in Directory.GetDirectories(fullTarget))
                if (File.Exists(Path.Combine(dir, "repo.json")))
                    existing.Add(dir);
        }

        if (sourceName is not null)
        {
            var wanted = Path.Combine(fullTarget, SanitizeName(sourceName) + RepoSuffix);
            var match = existing.FirstOrDefault(e => string.Equals(e, wanted, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
            // With creation allowed, a missing named set is created beside any existing sets
            // instead of the lone-set rule applying.
            if (createIfMissing) return wanted;
        }

        // This is also reached when a named set is missing and creation is off, and a lone set is
        // then returned whatever its name.
        if (existing.Count == 1) return existing[0];

        if (existing.Count > 1)
        {
            throw new InvalidOperationException(
                $"Multiple backups found under {fullTarget}: {string.Join(", ", existing.Select(Path.GetFileName))}. " +
                "Point the target at the specific backup folder.");
        }

        if (!createIfMissing)
            throw new DirectoryNotFoundException("No backup repository found at " + fullTarget);

        // Nothing here yet — fall back to the old single-folder layout so the
        // explicit-path API still behaves as it always has.
        return Path.Combine(fullTarget, sourceName is not null ? SanitizeName(sourceName) + RepoSuffix : LegacyFolderName);
    }

    public string Root { get; }

    public bool IsEncrypted { get; }

    public bool HasKey { get; }

    public ICatalog Catalog { get; }

    public IBackupEngine Backup { get; }

    public IRestoreEngine Restore { get; }

    public IVerifier Verifier { get; }

    public IImageEngine ImageBackup { get; }

    public IImageCatalog Images { get; }

    BackupRepository(
        string root,
        bool isEncrypted,
        bool hasKey,
        ICatalog catalog,
        IBackupEngine backup,
        IRestoreEngine restore,
        IVerifier verifier,
        IImageEngine imageBackup,
        IImageCatalog images,
        IChunkStore store,
        FileSystemChunkStore packStore)
    {
        Root = root;
        IsEncrypted = isEncrypted;
        HasKey = hasKey;
        Catalog = catalog;
        Backup = backup;
        Restore = restore;
        Verifier = verifier;
        ImageBackup = imageBackup;
        Images = images;
        _store = store;
        _packStore = packStore;
    }

    public RepoStats GetStats()
    {
        var snapshots = Catalog.ListSnapshots();
        var latest = snapshots.Count == 0 ? null : snapshots.OrderBy(s => s.CreatedUtc).Last();

        long chunkCount = 0, diskBytes = 0;
        var chunksDir = Path.Combine(Root, "chunks");
        if (Directory.Exists(chunksDir))
        {
            foreach (var file in Directory.EnumerateFiles(chunksDir, "*", SearchOption.AllDirectories))
            {
                // .tmp files are neither counted as chunks nor added to disk usage.
                if (file.EndsWith(".tmp", StringComparison.Ordinal))
                    continue;
                chunkCount++;
                // A file can disappear between enumeration and FileInfo, and its size is then
                // skipped instead of failing the stats.
                try { diskBytes += new FileInfo(file).Length; } catch (IOException) { }
            }
        }

        var packsDir = Path.Combine(Root, "packs");
        if (Directory.Exists(packsDir))
            foreach (var pack in Directory.EnumerateFiles(packsDir))
            {
                if (!pack.EndsWith(".pack", StringComparison.Ordinal))
                    continue;
                try { diskBytes += new FileInfo(pack).Length; } catch (IOException) { }
            }

        // Packed chunks are counted from the pack store, and the bytes on disk for them are the
        // .pack sizes summed above.
        chunkCount += _packStore.PackedChunkCount;

        return new RepoStats(
            Root,
            IsEncrypted,
            snapshots.Count,
            Images.ListImages().Count,
            latest?.CreatedUtc,
            latest?.Id,
            latest?.Files.Count ?? 0,
            chunkCount,
            diskBytes);
    }

    /// <summary>
    /// Applies a retention policy to this repository's snapshots and image
    /// backups.
    /// </summary>
    public PruneResult Prune(RetentionPolicy policy, bool dryRun = false)
    {
        var result = RetentionService.Prune(Catalog, Images, _store, policy, dryRun);
        // Deleting a packed chunk only drops its index line; the packs are rewritten here, so the
        // store shrinks by the bytes the prune reports.
        if (!dryRun) _packStore.Compact();
        return result;
    }

    /// <summary>Delegates to <see cref="FileSystemChunkStore.Pack"/>.</summary>
    public PackResult Pack() => _packStore.Pack();

    /// <summary>
    /// Opens (and initializes on first use) the backup set at
    /// <paramref name="targetRoot"/>.
    /// </summary>
    public static BackupRepository Open(string targetRoot, string? passphrase = null, bool createIfMissing = true,
        string? sourceName = null)
    {
        var fullTarget = Path.GetFullPath(FolderPath.Normalize(targetRoot));
        var root = ResolveRepositoryRoot(fullTarget, sourceName, createIfMissing);
        var configPath = Path.Combine(root, "repo.json");

        RepoConfig config;
        if (File.Exists(configPath))
        {
            config = JsonSerializer.Deserialize<RepoConfig>(File.ReadAllText(configPath), Json)
                     ?? throw new InvalidOperationException("corrupt repo.json at " + configPath);
        }
        else
        {
            if (!createIfMissing)
                throw new DirectoryNotFoundException("No backup repository found at " + targetRoot);

            Directory.CreateDirectory(root);
            // A null or empty passphrase creates an unencrypted set, and the choice is then fixed
            // in repo.json.
            var encrypted = !string.IsNullOrEmpty(passphrase);
            string? salt = null, canary = null;
            // Stored in repo.json, and later opens derive with the stored count, so changing this
            // only affects sets created afterwards.
            var iterations = PassphraseKeyDeriver.DefaultIterations;
            if (encrypted)
            {
                var saltBytes = PassphraseKeyDeriver.NewSalt();
                salt = Convert.ToBase64String(saltBytes);
                canary = Convert.ToBase64String(new AesGcmEncryptor(
                    PassphraseKeyDeriver.DeriveKey(passphrase!, saltBytes, iterations)).Encrypt(Canary));
            }
            config = new RepoConfig(FormatVersion: 1, Encrypted: encrypted, SaltBase64: salt, Iterations: iterations,
                CanaryBase64: canary);
            // Written only when the set is first created, so later opens read this file and never
            // rewrite it.
            File.WriteAllText(configPath, JsonSerializer.Serialize(config, Json));
        }

        IEncryptor? encryptor = null;
        // An encrypted set opened without a passphrase gets no encryptor, so it falls to
        // LockedChunkStore below and HasKey stays false.
        if (config.Encrypted && !string.IsNullOrEmpty(passphrase))
        {
            var derived = new AesGcmEncryptor(
                PassphraseKeyDeriver.DeriveKey(passphrase, Convert.FromBase64String(config.SaltBase64!), config.Iterations));
            if (config.CanaryBase64 is not null)
            {
                try
                {
                    var check = derived.Decrypt(Convert.FromBase64String(config.CanaryBase64));
                    if (!check.SequenceEqual(Canary))
                        throw new InvalidOperationException("wrong passphrase for this repository");
                }
                catch (CryptographicException)
                {
                    throw new InvalidOperationException("wrong passphrase for this repository");
                }
            }
            encryptor = derived;
        }

        var fileStore = new FileSystemChunkStore(Path.Combine(root, "chunks"));
        // Unencrypted sets get compression with a null encryptor, and encrypted sets get
        // compression plus encryption when a key was derived; otherwise the locked store.
        IChunkStore store =
            !config.Encrypted || encryptor is not null ? new TransformingChunkStore(fileStore, new DeflateCompressor(), encryptor) :
            new LockedChunkStore(fileStore);
        var catalog = new JsonCatalog(Path.Combine(root, "snapshots"));
        var hasher = new Sha256Hasher();
        var images = new JsonImageCatalog(Path.Combine(root, "images"));

        return new BackupRepository(root, config.Encrypted, encryptor is not null, catalog,
            new BackupEngine(store, new FixedSizeChunker(), hasher, catalog),
            new RestoreEngine(store, catalog),
            new CybeVo.Infrastructure.Engine.Verifier(store, hasher, catalog),
            new ImageEngine(store, new FixedSizeChunker(), hasher, images),
            images,
            store, fileStore);
    }
}

public sealed record RepoConfig(int FormatVersion, bool Encrypted, string? SaltBase64, int Iterations, string? CanaryBase64);
