using CybeVo.Core.Abstractions;
using Microsoft.Win32.SafeHandles;

namespace CybeVo.Infrastructure.Imaging;

/// <summary>
/// A raw disk (<c>\\.\PhysicalDrive1</c>) an image is written back onto, from its first byte.
/// Every write starts on a sector boundary and covers whole sectors, since raw device handles
/// refuse anything else.
/// </summary>
public sealed class RawDeviceVolumeTarget : IVolumeTarget
{
    /// <summary>Whole blocks go out in 4 KiB sectors, which suit 512-byte and 4 KiB disks alike.</summary>
    private const int SectorSize = 4096;

    /// <summary>The tail is padded only to the smallest sector, so it never runs past a 512-byte disk's end.</summary>
    private const int SmallestSector = 512;

    private readonly string _devicePath;
    private readonly int? _diskNumber;

    public RawDeviceVolumeTarget(string devicePath) : this(devicePath, null)
    {
    }

    private RawDeviceVolumeTarget(string devicePath, int? diskNumber)
    {
        if (string.IsNullOrWhiteSpace(devicePath)) throw new ArgumentException("device path required", nameof(devicePath));
        _devicePath = devicePath;
        _diskNumber = diskNumber;
    }

    /// <summary>
    /// Physical disk <paramref name="number"/>, taken offline while it is written: Windows refuses
    /// raw writes over a mounted volume, and offline the disk has none. It comes back online when
    /// the stream is closed.
    /// </summary>
    public static RawDeviceVolumeTarget ForDisk(int number) => new(@"\\.\PhysicalDrive" + number, number);

    public Stream OpenWrite()
    {
        SetOffline(true);
        try
        {
            var handle = File.OpenHandle(_devicePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            return new AlignedWriter(handle, () => SetOffline(false));
        }
        catch
        {
            SetOffline(false);
            throw;
        }
    }

    private void SetOffline(bool offline)
    {
        if (_diskNumber is { } n)
            Vss.WmiFileShadow.RunPowerShell($"Set-Disk -Number {n} -IsOffline " + (offline ? "$true" : "$false"));
    }

    /// <summary>Gathers bytes into whole sectors and writes them at sector offsets.</summary>
    private sealed class AlignedWriter(SafeFileHandle handle, Action release) : Stream
    {
        private readonly byte[] _pending = new byte[SectorSize];
        private int _count;
        private long _position;

        public override void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                // Whole sectors go straight from the caller's buffer when nothing is waiting.
                if (_count == 0 && count >= SectorSize)
                {
                    var whole = count - count % SectorSize;
                    RandomAccess.Write(handle, buffer.AsSpan(offset, whole), _position);
                    _position += whole;
                    offset += whole;
                    count -= whole;
                    continue;
                }
                var n = Math.Min(count, SectorSize - _count);
                Array.Copy(buffer, offset, _pending, _count, n);
                _count += n;
                offset += n;
                count -= n;
                if (_count < SectorSize) continue;
                RandomAccess.Write(handle, _pending, _position);
                _position += SectorSize;
                _count = 0;
            }
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _position + _count;
        public override long Position { get => Length; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // A last part sector goes out padded with zeros.
                    if (_count > 0)
                    {
                        var size = BlockMath.AlignBlockSize(_count, SmallestSector);
                        Array.Clear(_pending, _count, size - _count);
                        RandomAccess.Write(handle, _pending.AsSpan(0, size), _position);
                    }
                    RandomAccess.FlushToDisk(handle);
                }
                finally
                {
                    handle.Dispose();
                    release();
                }
            }
            base.Dispose(disposing);
        }
    }
}
