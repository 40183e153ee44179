using CybeVo.Core.Abstractions;

namespace CybeVo.Infrastructure.Imaging;

/// <summary>An image file (or any plain file) read as a volume.</summary>
public sealed class FileVolumeSource : IVolumeSource
{
    private readonly string _path;

    /// <summary>
    /// The path is made absolute here, so Id and later opens do not change if the working directory
    /// changes.
    /// </summary>
    public FileVolumeSource(string path) => _path = Path.GetFullPath(path);

    public string Id => _path;

    /// <summary>
    /// Read on each call, so the value follows a file that grows or shrinks between calls.
    /// </summary>
    public long Length => new FileInfo(_path).Length;

    /// <summary>
    /// FileShare.ReadWrite lets this open succeed while another process has the file open for
    /// writing.
    /// </summary>
    public Stream OpenRead() => new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
}

/// <summary>A file an image is written back into; an existing file is replaced.</summary>
public sealed class FileVolumeTarget : IVolumeTarget
{
    private readonly string _path;

    public FileVolumeTarget(string path) => _path = Path.GetFullPath(path);

    public Stream OpenWrite()
    {
        // Parent folders are created first; FileMode.Create then truncates any existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        return new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.None);
    }
}

/// <summary>The first <c>max</c> bytes of another source, for imaging a prefix (<c>--length</c>).</summary>
public sealed class LengthLimitedVolumeSource : IVolumeSource
{
    private readonly IVolumeSource _inner;
    private readonly long _max;

    public LengthLimitedVolumeSource(IVolumeSource inner, long max)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        // A negative limit becomes 0, which gives an empty source.
        _max = Math.Max(0, max);
    }

    public string Id => _inner.Id;

    public long Length => Math.Min(_inner.Length, _max);

    /// <summary>
    /// The limit is fixed when opened: min(inner length, max), e.g. a 2,500,000-byte file with max
    /// 1000 reads 1,000 bytes.
    /// </summary>
    public Stream OpenRead() => new Prefix(_inner.OpenRead(), Length);

    private sealed class Prefix(Stream inner, long limit) : Stream
    {
        private long _read;

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Each read asks for at most the bytes left under the limit; once _read equals limit
            // the count is 0 and Read returns 0, which ends the stream.
            var n = inner.Read(buffer, offset, (int)Math.Min(count, limit - _read));
            _read += n;
            return n;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => limit;
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// The prefix owns the inner stream and disposes it with itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
