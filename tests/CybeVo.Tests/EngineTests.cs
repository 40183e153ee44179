/*
 * Tests the backup engine and storage pieces directly, without the app or the CLI. It covers
 * recapture of files that change while being read, skipping unchanged files through the catalog,
 * cancellation, packed chunk storage, an encrypted set opened without its key, and raw device
 * reads. Engine wires a FileSystemChunkStore under the test folder with SHA-256 hashing and,
 * unless a catalog is passed, a new in-memory catalog, so such an engine starts without history.
 */
using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;
using CybeVo.Infrastructure.Catalog;
using CybeVo.Infrastructure.Chunking;
using CybeVo.Infrastructure.Engine;
using CybeVo.Infrastructure.Hashing;
using CybeVo.Infrastructure.Imaging;
using CybeVo.Infrastructure.Repository;
using CybeVo.Infrastructure.Storage;

namespace CybeVo.Tests;

public class EngineTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>Splits like the real chunker, but appends to the file it reads the first <c>times</c> reads.</summary>
    private sealed class ChangingChunker(string file, int times) : IChunker
    {
        /// <summary>
        /// Counts the Split calls made over the chunker's lifetime, one for each read of a file.
        /// </summary>
        private int _reads;

        public IEnumerable<byte[]> Split(Stream source)
        {
            // The append happens only after the last chunk is yielded, so the read just finished
            // saw the old content and the next check sees a new size and time.
            foreach (var chunk in new FixedSizeChunker().Split(source))
                yield return chunk;
            if (_reads++ < times)
            {
                File.AppendAllText(file, "+");
                // Each change moves the write time to the read count in minutes ahead of now, so
                // successive changes never share a timestamp.
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(_reads));
            }
        }
    }

    private BackupEngine Engine(IChunker chunker, ICatalog? catalog = null)
        => new(new FileSystemChunkStore(_dir["chunks"]), chunker, new Sha256Hasher(), catalog ?? new InMemoryCatalog());

    [Fact]
    public void Recapture_rereads_a_changing_file_and_lists_one_that_keeps_changing()
    {
        var file = _dir.Write("src/log.txt", "start");
        // With a single change, the second read matches, so no file is reported unstable.
        var settles = Engine(new ChangingChunker(file, 1))
            .Backup(_dir["src"], BackupOptions.WithExcludes([]).WithRecapture(3, _dir["repo"]));
        Assert.Empty(settles.Unstable);

        var keeps = Engine(new ChangingChunker(file, 10))
            .Backup(_dir["src"], BackupOptions.WithExcludes([]).WithRecapture(2, _dir["repo"]));
        Assert.Equal(new[] { "log.txt" }, keeps.Unstable);
        // The earlier run left the file as "start+". Two recaptures give three reads, of "start+",
        // "start++" and "start+++", that is 6 + 7 + 8 = 21 bytes, and the file still differs, so
        // it is listed.
        Assert.Equal("start+".Length + "start++".Length + "start+++".Length, keeps.BytesRead);
    }

    [Fact]
    public void Unchanged_files_are_not_read_again_and_only_differences_count_as_changed()
    {
        _dir.Write("src/same.txt", "same");
        _dir.Write("src/moves.txt", "one");
        var catalog = new InMemoryCatalog();
        var engine = Engine(new FixedSizeChunker(), catalog);
        // The first backup fills the catalog that the second one compares against.
        engine.Backup(_dir["src"]);

        _dir.Write("src/moves.txt", "two!");
        _dir.Write("src/new.txt", "new");
        var second = engine.Backup(_dir["src"]);
        Assert.Equal(3, second.FilesConsidered);
        Assert.Equal(2, second.FilesChanged);
        // Three files are considered and two changed, and only their bytes are read: 4 + 3 = 7.
        Assert.Equal("two!".Length + "new".Length, second.BytesRead);
        // Excluding new.txt counts one exclusion, and a missing source folder throws instead of
        // giving an empty backup.
        Assert.Equal(1, engine.Backup(_dir["src"], BackupOptions.WithExcludes(["new.txt"])).Excluded);
        Assert.Throws<DirectoryNotFoundException>(() => engine.Backup(_dir["nothing"]));
    }

    [Fact]
    public void Cancellation_stops_a_backup_without_recording_a_snapshot()
    {
        _dir.Write("src/a.txt", "a");
        var catalog = new InMemoryCatalog();
        // An already-cancelled token throws before any snapshot reaches the catalog.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            Engine(new FixedSizeChunker(), catalog).Backup(_dir["src"], cancellationToken: new CancellationToken(true)));
        Assert.Empty(catalog.ListSnapshots());
    }

    [Fact]
    public void Packed_chunks_read_delete_and_list_like_loose_ones()
    {
        var store = new FileSystemChunkStore(_dir["repo/chunks"]);
        // Two loose chunks are packed, and the chunk put afterwards stays loose.
        store.Put("aa11", [1, 2, 3]);
        store.Put("bb22", [4, 5]);
        var pack = store.Pack();
        Assert.Equal(2, pack.ChunksPacked);
        store.Put("cc33", [6]);

        // A fresh store over the same folder still finds the packed chunks, listing them together
        // with the loose one.
        var reopened = new FileSystemChunkStore(_dir["repo/chunks"]);
        Assert.Equal(2, reopened.PackedChunkCount);
        Assert.Equal(new byte[] { 4, 5 }, reopened.Get("bb22"));
        Assert.Equal(new[] { "aa11", "bb22", "cc33" }, reopened.EnumerateStored().Select(c => c.Hash).OrderBy(h => h));

        // A deleted packed chunk no longer exists and Get throws, and deleting it twice returns
        // false.
        Assert.True(reopened.Delete("aa11"));
        Assert.False(reopened.Exists("aa11"));
        Assert.Throws<FileNotFoundException>(() => reopened.Get("aa11"));
        Assert.True(reopened.Delete("bb22"));
        // The pack goes once nothing in it is referenced.
        Assert.Empty(Directory.GetFiles(_dir["repo/packs"]));
        Assert.False(reopened.Delete("bb22"));
    }

    [Fact]
    public void Encrypted_set_opened_without_its_passphrase_refuses_data_but_still_prunes()
    {
        _dir.Write("src/a.txt", "alpha");
        var repo = BackupRepository.Open(_dir["repo"], "pw", sourceName: "src");
        var id = repo.Backup.Backup(_dir["src"]).SnapshotId;

        // Opened without the passphrase, the set has no key. Restore refuses with a message naming
        // the passphrase, prune keeps the only snapshot and deletes nothing, and verify reports
        // chunks as corrupt.
        var locked = BackupRepository.Open(_dir["repo"]);
        Assert.False(locked.HasKey);
        var error = Assert.Throws<InvalidOperationException>(() => locked.Restore.Restore(id, _dir["out"]));
        Assert.Contains("passphrase", error.Message);
        Assert.Equal(0, locked.Prune(RetentionPolicy.Latest(1)).ChunksDeleted);
        Assert.True(locked.Verifier.Verify(id).CorruptChunks.Count > 0);
    }

    [Fact]
    public void Raw_device_reads_whole_sectors_but_returns_exactly_the_device_bytes()
    {
        var bytes = new byte[10_000];
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(_dir["disk.img"], bytes);

        var source = new RawDeviceVolumeSource(_dir["disk.img"]);
        Assert.Equal(10_000, source.Length);
        var copy = new MemoryStream();
        using (var stream = source.OpenRead())
        {
            // Reading in 3,000-byte pieces, the copy must equal the 10,000 file bytes exactly,
            // with nothing added at the end.
            var buffer = new byte[3_000];
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) copy.Write(buffer, 0, n);
        }
        Assert.Equal(bytes, copy.ToArray());

        // The length limit cuts the same source to its first 4,321 bytes.
        using var prefix = new LengthLimitedVolumeSource(source, 4_321).OpenRead();
        var read = new MemoryStream();
        prefix.CopyTo(read);
        Assert.Equal(bytes[..4_321], read.ToArray());
    }
}
