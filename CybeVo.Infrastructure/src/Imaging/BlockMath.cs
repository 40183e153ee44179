namespace CybeVo.Infrastructure.Imaging;

/// <summary>
/// Sector arithmetic for block sizes. None of this touches a volume.
/// </summary>
public static class BlockMath
{
    /// <summary>
    /// Rounds <paramref name="requestedBytes"/> up to a whole number of sectors.
    /// </summary>
    public static int AlignBlockSize(int requestedBytes, int sectorSize)
    {
        if (sectorSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(sectorSize), "sector size must be positive");

        // Zero, negative and sub-sector requests all become exactly one sector.
        if (requestedBytes <= sectorSize)
            return sectorSize;

        var remainder = requestedBytes % sectorSize;
        // For example, 5000 bytes with 4096-byte sectors leaves a remainder of 904, so the result
        // is 5000 + 3192 = 8192.
        return remainder == 0 ? requestedBytes : requestedBytes + (sectorSize - remainder);
    }

    /// <summary>
    /// Whether <paramref name="blockSize"/> is a whole multiple of <paramref name="sectorSize"/>.
    /// </summary>
    public static bool IsSectorAligned(int blockSize, int sectorSize)
        => sectorSize > 0 && blockSize > 0 && blockSize % sectorSize == 0;
}
