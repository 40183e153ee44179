/*
 * Returned by IImageEngine.Image, carrying the image id, byte totals, block counts and elapsed
 * time.
 */
namespace CybeVo.Core.Model;

public sealed record VolumeImageResult(string ImageId, long TotalBytes, int BlocksTotal, int BlocksStored, long BytesStored, TimeSpan Duration);
