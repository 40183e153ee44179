using System.Globalization;
using System.Text.Json;
using CybeVo.Core.Abstractions;
using CybeVo.Core.Licensing;

namespace CybeVo.Infrastructure.Licensing;

/// <summary>
/// Reads the <c>preview.runtime</c> marker the installer wrote, and builds the
/// <see cref="ILicenseGate"/> the UI checks before anything that causes side effects.
/// </summary>
public static class InstalledLicense
{
    /// <summary>File alongside <c>CybeVo.exe</c>, written by the installer.</summary>
    public const string MarkerFileName = "preview.runtime";

    /// <summary>File under the data directory holding a purchased activation key.</summary>
    public const string KeyFileName = "license.key";

    /// <summary>File under the data directory recording when the runtime was installed.</summary>
    public const string InstalledFileName = "installed-utc.txt";

    /// <summary>
    /// The data directory. The installer passes <c>%ProgramData%\CybeVo</c>, and this
    /// runtime writes to the same place so the two always agree.
    /// </summary>
    public static string DefaultDataDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CybeVo");

    /// <summary>
    /// Builds the gate for the copy that is running now.
    /// </summary>
    /// <remarks>
    /// A missing marker means there is nothing to restrict.
    /// </remarks>
    public static ILicenseGate Load(string? appDirectory = null, string? dataDirectory = null)
    {
        return Load(
            appDirectory ?? AppContext.BaseDirectory,
            dataDirectory ?? DefaultDataDirectory(),
            DateTime.UtcNow,
            writeStampIfMissing: true);
    }

    /// <summary>
    /// Testable form of <see cref="Load(string?)"/> with the directories and clock made explicit.
    /// </summary>
    public static ILicenseGate Load(string appDirectory, string dataDirectory, DateTime utcNow, bool writeStampIfMissing)
    {
        // With no marker the copy is unrestricted. The marker is what turns restrictions on.
        var markerPath = Path.Combine(appDirectory, MarkerFileName);
        if (!File.Exists(markerPath))
            return new UnrestrictedLicenseGate();

        bool requireKey;
        int runtimeDays;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(markerPath));
            var root = doc.RootElement;

            // Only a JSON true demands a key.
            requireKey = root.TryGetProperty("requireKey", out var rk) && rk.ValueKind == JsonValueKind.True;
            // A zero, negative, missing or non-integer runtimeDays means there is no time limit.
            runtimeDays = root.TryGetProperty("runtimeDays", out var rd) && rd.TryGetInt32(out var days) && days > 0
                ? days
                : 0;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A marker that exists but cannot be read closes backup rather than falling back to
            // unrestricted.
            return Closed("This copy could not read its runtime file.");
        }

        if (!requireKey && runtimeDays <= 0)
            return new UnrestrictedLicenseGate();

        // The key check runs before the time check, so with both set a copy needs an accepted key
        // and an unexpired period.
        if (requireKey)
        {
            var keyPath = Path.Combine(dataDirectory, KeyFileName);
            if (!File.Exists(keyPath))
                return Closed("Activation key required.");

            string key;
            try
            {
                key = File.ReadAllText(keyPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Closed("The activation key could not be read.");
            }

            if (!ProductKey.IsAccepted(key))
                return Closed("That activation key was not accepted.");
        }

        if (runtimeDays <= 0)
            return Open("Licensed");

        var stampPath = Path.Combine(dataDirectory, InstalledFileName);
        DateTime installedUtc;
        if (!File.Exists(stampPath))
        {
            // This form can decline to start the clock. A missing stamp then closes backup instead
            // of beginning a fresh period.
            if (!writeStampIfMissing)
                return Closed("Install time was not recorded.");

            try
            {
                Directory.CreateDirectory(dataDirectory);
                // The stamp is stored in round-trip "o" form of a UTC time, which ends in Z, so
                // the read below gets back a UTC value.
                File.WriteAllText(stampPath, utcNow.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Closed("Install time could not be recorded.");
            }

            // The period counts from the first load that finds no stamp, not from when the
            // installer ran.
            installedUtc = utcNow.ToUniversalTime();
        }
        else
        {
            try
            {
                var stampText = File.ReadAllText(stampPath).Trim();
                if (!DateTime.TryParse(
                    stampText,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out installedUtc))
                {
                    return Closed("Install time could not be read.");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Closed("Install time could not be read.");
            }
        }

        // A stamp written without an offset parses with unspecified kind and is taken as local
        // time here.
        installedUtc = installedUtc.ToUniversalTime();

        var expiresUtc = installedUtc.AddDays(runtimeDays);
        var now = utcNow.ToUniversalTime();
        // Expiry is inclusive: at exactly install time plus runtimeDays, backup is already closed.
        if (now >= expiresUtc)
            return Closed($"This test copy stopped. It runs for {runtimeDays} days from install.");

        // The count is floored. For example, 29.6 days remaining shows "29 days left", and 0.4
        // days shows "less than a day left".
        var daysLeft = (int)Math.Floor((expiresUtc - now).TotalDays);
        var remaining = daysLeft < 1 ? "less than a day left" : $"{daysLeft} days left";
        return Open("Test copy — " + remaining);
    }

    /// <summary>
    /// A key whose purchase was reversed. <see cref="ILicenseGate.CanRestore"/> stays open.
    /// </summary>
    public static ILicenseGate Refunded()
        => Closed("This purchase was refunded. The key is no longer active.");

    /// <summary>
    /// Left this way with a different message so a user can see why, which is the whole
    /// reason the answer is spelled out rather than a bare refusal.
    /// </summary>
    public static ILicenseGate TurnedOff()
        => Closed("This key was turned off because it was used on far more computers than one person owns. Restore stays available.");

    private static ILicenseGate Open(string edition) => new FixedLicense(edition, canBackup: true);

    private static ILicenseGate Closed(string edition) => new FixedLicense(edition, canBackup: false);

    private sealed class FixedLicense : ILicenseGate
    {
        public FixedLicense(string edition, bool canBackup)
        {
            Edition = edition;
            CanBackup = canBackup;
        }

        public string Edition { get; }

        public bool CanBackup { get; }

        /// <summary>
        /// Restore is never gated by this type, so refunded, turned-off, expired and keyless copies
        /// can all still restore.
        /// </summary>
        public bool CanRestore => true;
    }
}
