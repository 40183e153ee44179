using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace CybeVo.Infrastructure.Licensing;

/// <summary>
/// Asks the licensing server whether a product key is still active, so a refunded purchase stops
/// backing anything up the next time the app opens.
/// </summary>
/// <remarks>
/// The request carries exactly two things — the key, and this installation's random identity.
/// Never a file path, a hostname, file content or a user name.
/// </remarks>
public static class LicenseRevocation
{
    /// <summary>Where the key's status is asked.</summary>
    public const string Endpoint = "https://licensing.example/api/licenses/status";

    /// <summary>
    /// Why the server turned a device off. Kept apart from a refund because the answer is
    /// "no" in one case and "no longer" in the other, and a person deserves to know which.
    /// </summary>
    public const string Abuse = "abuse";

    /// <summary>
    /// Whether the installed key exists and the server has refunded it. False on any problem
    /// reaching the server or reading the answer.
    /// </summary>
    public static bool InstalledKeyRefunded(string? dataDirectory = null)
        => InstalledKeyRefundedAsync(dataDirectory).GetAwaiter().GetResult();

    /// <inheritdoc cref="InstalledKeyRefunded"/>
    public static async Task<bool> InstalledKeyRefundedAsync(string? dataDirectory = null, CancellationToken ct = default)
        => (await AskInstalledAsync(dataDirectory, ct)).Active == false;

    /// <summary>
    /// The installed key, asked directly, whatever the answer. A null <see cref="Answer.Active"/>
    /// when there is nothing to ask about or the server could not be reached.
    /// </summary>
    public static async Task<Answer> AskInstalledAsync(string? dataDirectory = null, CancellationToken ct = default)
    {
        var dir = dataDirectory ?? InstalledLicense.DefaultDataDirectory();
        var keyPath = Path.Combine(dir, "license.key");
        // With no key installed there is nothing to ask, so the answer is unanswered, never
        // refunded.
        if (!File.Exists(keyPath))
            return new Answer(null, null);

        string key;
        try
        {
            // The key is trimmed so a trailing newline in the file is not sent as part of it.
            key = (await File.ReadAllTextAsync(keyPath, ct)).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Answer(null, null);
        }

        // The identity may be empty if it could not be read or created, and the request is still
        // sent.
        return await AskAsync(key, InstallIdentity.GetOrCreate(dir), ct);
    }

    /// <summary>
    /// The server's answer. Null <see cref="Active"/> means unanswered — a caller must treat
    /// that as "no information", which is what keeps a network failure from blocking a backup.
    /// </summary>
    public readonly record struct Answer(bool? Active, string? Reason);

    /// <summary>
    /// The server's answer for <paramref name="token"/>, or a null <see cref="Answer.Active"/> when it could not be
    /// reached or did not give one.
    /// </summary>
    public static async Task<Answer> AskAsync(string token, string installId, CancellationToken ct = default)
    {
        // A blank key is never sent to the server.
        if (string.IsNullOrWhiteSpace(token))
            return new Answer(null, null);

        try
        {
            // Four seconds bounds how long the caller waits. A timeout surfaces as
            // TaskCanceledException and reads as unanswered.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            using var response = await http.PostAsJsonAsync(
                Endpoint,
                new { product_key = token, installId },
                ct);
            // A server error status counts as unanswered, not as a refund.
            if (!response.IsSuccessStatusCode)
                return new Answer(null, null);

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            if (!doc.RootElement.TryGetProperty("active", out var prop))
                return new Answer(null, null);

            var reason = doc.RootElement.TryGetProperty("reason", out var r) ? r.GetString() : null;
            // Only a JSON false counts as inactive. True, null or any other value reads as active.
            return new Answer(prop.ValueKind != JsonValueKind.False, reason);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            return new Answer(null, null);
        }
    }
}
