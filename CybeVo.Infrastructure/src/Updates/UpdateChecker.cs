using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace CybeVo.Infrastructure.Updates;

/// <summary>One published release. `Channel` is "stable" or "beta"; `Sha256` is the hex digest of the installer.</summary>
public sealed record ReleaseInfo(string Version, string Channel, string Notes, string Url, string Sha256);

public sealed record ReleaseManifest(IReadOnlyList<ReleaseInfo> Releases);

public sealed record UpdateCheckResult(bool UpdateAvailable, ReleaseInfo? Latest, string CurrentVersion);

/// <summary>Release-channel logic. Pure: version comparison, manifest parsing, channel
/// selection, and SHA-256 integrity. The HTTP fetch is a thin wrapper (`FetchManifestAsync`).</summary>
public static class UpdateChecker
{
    /// <summary>
    /// Lets manifest keys match record properties regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    // ---- version comparison ----
    public static int CompareVersions(string? a, string? b)
    {
        var x = Parts(a); var y = Parts(b);
        var n = Math.Max(x.Length, y.Length);
        for (var i = 0; i < n; i++)
        {
            // Missing parts count as 0, so "1.2" equals "1.2.0"; parts compare numerically, so
            // "1.10" beats "1.9".
            int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
            if (p != q) return p < q ? -1 : 1;
        }
        return 0;
    }

    /// <summary>Parse "v1.2.3", "1.2.3", or a CI "1.2.3.456" into numeric parts (non-numeric parts → 0).
    /// A "-beta.N" / "+meta" suffix is stripped first (it isn't numeric), so both ends drop it.</summary>
    private static int[] Parts(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return [0];
        var core = version.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        return core.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
    }

    // ---- manifest ----
    public static ReleaseManifest Parse(string json) =>
        JsonSerializer.Deserialize<ReleaseManifest>(json, Json) ?? new ReleaseManifest([]);

    public static async Task<ReleaseManifest> FetchManifestAsync(HttpClient http, string url, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        // Network and HTTP errors propagate to the caller.
        var json = await http.GetStringAsync(url, ct).ConfigureAwait(false);
        return Parse(json);
    }

    /// <summary>The newest release for the channel, or null. Beta users see beta + stable; stable users see only stable.</summary>
    public static UpdateCheckResult Check(string currentVersion, string channel, ReleaseManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Any other channel value, including null, gets stable releases only.
        var inBeta = string.Equals(channel, "beta", StringComparison.OrdinalIgnoreCase);
        ReleaseInfo? best = null;
        foreach (var r in manifest.Releases)
        {
            var onStable = string.Equals(r.Channel, "stable", StringComparison.OrdinalIgnoreCase);
            var onBeta = string.Equals(r.Channel, "beta", StringComparison.OrdinalIgnoreCase);
            // Releases on any channel other than stable or beta are always skipped.
            if (!onStable && !(inBeta && onBeta)) continue;
            // Strict comparison keeps the first of several equal versions.
            if (best is null || CompareVersions(r.Version, best.Version) > 0) best = r;
        }
        // Latest is returned even when it is not newer; an update needs a strictly greater version
        // than the current one.
        return new UpdateCheckResult(best is not null && CompareVersions(best.Version, currentVersion) > 0, best, currentVersion);
    }

    /// <summary>True when the byte content matches the manifest's SHA-256 (hex, case-insensitive).</summary>
    public static bool VerifyIntegrity(byte[] data, string expectedSha256Hex)
    {
        // Null data or a blank digest returns false instead of throwing.
        if (data is null || string.IsNullOrWhiteSpace(expectedSha256Hex)) return false;
        // ToHexString emits uppercase, hence the case-insensitive comparison; whitespace around
        // the expected digest is trimmed.
        var hash = Convert.ToHexString(SHA256.HashData(data));
        return string.Equals(hash, expectedSha256Hex.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
