/*
 * String helpers for the shadow-copy flow: normalizing a volume name to a drive root, reading the
 * key=value lines the PowerShell create script prints, and mapping a drive-letter path onto a
 * shadow device path.
 */
namespace CybeVo.Infrastructure.Imaging.Vss;

public static class VssShadowText
{
    public static string NormalizeVolume(string volume)
    {
        if (string.IsNullOrWhiteSpace(volume))
            throw new ArgumentException("volume required", nameof(volume));
        // Example: " c:/ " becomes "c:\" and "D" becomes "D:\"; a colon is added only when
        // missing.
        var trimmed = volume.Trim().TrimEnd('\\', '/');
        if (!trimmed.EndsWith(':'))
            trimmed += ":";
        return trimmed + "\\";
    }

    public static (string ShadowId, string DeviceObject) ParseCreateOutput(string output)
    {
        var shadowId = "";
        var device = "";
        // Lines are split on \n and trimmed, which also strips \r; keys match case-insensitively,
        // a later line overrides an earlier one, and a missing key stays empty.
        foreach (var raw in (output ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("SHADOWID=", StringComparison.OrdinalIgnoreCase))
                shadowId = line["SHADOWID=".Length..].Trim();
            else if (line.StartsWith("DEVICE=", StringComparison.OrdinalIgnoreCase))
                device = line["DEVICE=".Length..].Trim();
        }
        return (shadowId, device);
    }

    public static string ShadowReadRoot(string sourceRoot, string deviceObject)
    {
        if (string.IsNullOrWhiteSpace(sourceRoot))
            throw new ArgumentException("source required", nameof(sourceRoot));
        if (string.IsNullOrWhiteSpace(deviceObject))
            throw new ArgumentException("device required", nameof(deviceObject));

        var full = sourceRoot.Trim().Replace('/', '\\');
        // UNC and relative paths are rejected here, since the second character must be a colon.
        if (full.Length < 2 || full[1] != ':')
            throw new ArgumentException("source is not on a drive letter: " + sourceRoot, nameof(sourceRoot));
        if (full.Length == 2)
            full += "\\";

        // Only the part after the drive root is kept: C:\data\x with device
        // \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN gives that device plus \data\x, while C:
        // or C:\ gives the device plus a backslash.
        var rest = full.Length <= 3 ? "" : full[3..].TrimStart('\\');
        var device = deviceObject.Trim().TrimEnd('\\', '/');
        if (rest.Length == 0)
            return device + "\\";
        return device + "\\" + rest;
    }
}
