namespace CybeVo.Infrastructure.Licensing;

/// <summary>
/// This installation's identity, sent with a licence check.
/// </summary>
/// <remarks>
/// It is kept in an ordinary file under the data directory, never the registry or a machine
/// identifier. Nothing here needs to be secret.
/// </remarks>
public static class InstallIdentity
{
    /// <summary>File under the data directory holding the identity.</summary>
    public const string FileName = "install-id.txt";

    /// <summary>
    /// This installation's identity, creating it once. Stable across runs and upgrades.
    /// Empty when neither the existing identity nor a new one could be used.
    /// </summary>
    public static string GetOrCreate(string? dataDirectory = null)
    {
        var directory = string.IsNullOrWhiteSpace(dataDirectory)
            ? InstalledLicense.DefaultDataDirectory()
            : dataDirectory;
        var path = Path.Combine(directory, FileName);

        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // The stored identity is kept only if it is 16 to 64 ASCII letters, digits or
                // hyphens. Anything else is overwritten with a new one.
                if (existing.Length is >= 16 and <= 64 && existing.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
                    return existing;
            }

            Directory.CreateDirectory(directory);
            // The "N" format gives 32 hex digits with no hyphens, which falls within the accepted
            // form.
            var identity = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, identity);
            return identity;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On failure the caller still gets a string, never an exception.
            return "";
        }
    }
}
