using System.Runtime.InteropServices;
using CybeVo.Core.Abstractions;
using Microsoft.Win32.SafeHandles;

namespace CybeVo.Infrastructure.Imaging;

/// <summary>
/// A raw volume or disk (<c>\\.\L:</c>, <c>\\.\PhysicalDrive1</c>, a shadow copy device) read
/// block by block. The length comes from the device itself, and every read starts and ends on a
/// sector boundary, since raw device handles refuse anything else.
/// </summary>
public sealed class RawDeviceVolumeSource : IVolumeSource
{
    /// <summary>A multiple of both 512-byte and 4 KiB sectors, so it suits either kind of disk.</summary>
    private const int SectorSize = 4096;

    private const uint IoctlDiskGetLengthInfo = 0x0007405C;

    private readonly string _devicePath;

    public RawDeviceVolumeSource(string devicePath)
    {
        if (string.IsNullOrWhiteSpace(devicePath)) throw new ArgumentException("device path required", nameof(devicePath));
        _devicePath = devicePath;
    }

    public string Id => _devicePath;

    public long Length
    {
        get
        {
            using var handle = Open();
            return DeviceLength(handle);
        }
    }

    public Stream OpenRead()
    {
        var handle = Open();
        return new AlignedReader(handle, DeviceLength(handle));
    }

    private SafeFileHandle Open() => File.OpenHandle(_devicePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

    private static long DeviceLength(SafeFileHandle handle)
    {
        // A file's length is known to the file system; a device's must be asked of the device.
        if (OperatingSystem.IsWindows()
            && DeviceIoControl(handle, IoctlDiskGetLengthInfo, IntPtr.Zero, 0, out long length, sizeof(long), out _, IntPtr.Zero))
            return length;
        return RandomAccess.GetLength(handle);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle device, uint code, IntPtr inBuffer, int inSize, out long outBuffer, int outSize, out int returned, IntPtr overlapped);

    /// <summary>Reads whole sectors at sector offsets and hands out the bytes asked for.</summary>
    private sealed class AlignedReader(SafeFileHandle handle, long length) : Stream
    {
        private long _position;

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_position >= length || count == 0) return 0;
            var start = _position - _position % SectorSize;
            var skip = (int)(_position - start);
            var size = BlockMath.AlignBlockSize(skip + count, SectorSize);
            var block = new byte[size];
            var got = RandomAccess.Read(handle, block, start);
            var n = (int)Math.Min(Math.Min(count, got - skip), length - _position);
            if (n <= 0) return 0;
            Array.Copy(block, skip, buffer, offset, n);
            _position += n;
            return n;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => _position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) handle.Dispose();
            base.Dispose(disposing);
        }
    }
}
