using System.Text.Json;
using CybeVo.Core.Abstractions;
using CybeVo.Core.Model;

namespace CybeVo.Infrastructure.Catalog;

/// <summary>
/// File-backed <see cref="IImageCatalog"/>: one JSON file per volume image inside a directory, the same
/// inspectable layout the project snapshot catalog uses. Loaded eagerly at startup.
/// </summary>
public sealed class JsonImageCatalog : IImageCatalog
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _dir;
    private readonly List<VolumeSnapshot> _images = new();

    /// <summary>
    /// Opens (or creates) an image catalog stored as one JSON file per image in the given directory.
    /// </summary>
    /// <param name="imagesDir">Directory holding the image files; created if it does not exist.</param>
    /// <exception cref="ArgumentNullException"><paramref name="imagesDir"/> is null.</exception>
    public JsonImageCatalog(string imagesDir)
    {
        _dir = imagesDir ?? throw new ArgumentNullException(nameof(imagesDir));
        Directory.CreateDirectory(_dir);
        foreach (var file in Directory.EnumerateFiles(_dir, "*.json"))
        {
            // Malformed JSON throws and aborts loading; a JSON null file is skipped.
            var image = JsonSerializer.Deserialize<VolumeSnapshot>(File.ReadAllText(file), Options);
            if (image is not null) _images.Add(image);
        }
        // Sorted oldest first because file enumeration order is not defined. Later AddImage calls
        // append without re-sorting.
        _images.Sort((a, b) => a.CreatedUtc.CompareTo(b.CreatedUtc));
    }

    /// <inheritdoc />
    public void AddImage(VolumeSnapshot image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The file is written before the in-memory add, so a failed write does not list an image
        // that is missing on disk.
        File.WriteAllText(Path.Combine(_dir, image.Id + ".json"), JsonSerializer.Serialize(image, Options));
        _images.Add(image);
    }

    /// <inheritdoc />
    public IReadOnlyList<VolumeSnapshot> ListImages() => _images.AsReadOnly();
}
