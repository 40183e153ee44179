namespace CybeVo.Infrastructure.Crypto;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

/// <summary>
/// DPAPI-protected store of repository passphrases, keyed by normalized
/// repository target.
///
/// <para>The file is JSON mapping each target to an opaque base64 blob; every read
/// goes through <see cref="ISecretProtector.Unprotect"/>. No plaintext passphrase is
/// ever written.</para>
/// </summary>
public sealed class ProtectedPassphraseStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _file;
    private readonly ISecretProtector _protector;

    /// <summary>Store over an explicit file (tests and custom locations).</summary>
    public ProtectedPassphraseStore(string file, ISecretProtector protector)
    {
        // The path is resolved once, so a relative path stays bound to the current directory at
        // construction time.
        _file = Path.GetFullPath(file);
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        // The folder is created eagerly; the file itself first appears on Save.
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
    }

    /// <summary>Default location: <c>%LOCALAPPDATA%\CybeVo\passphrases.json</c>.</summary>
    public static string DefaultFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CybeVo", "passphrases.json");

    /// <summary>
    /// Machine-wide location:
    /// <c>%ProgramData%\CybeVo\passphrases-machine.json</c>, same schema as the
    /// user store.
    /// </summary>
    public static string MachineFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CybeVo", "passphrases-machine.json");

    /// <summary>
    /// Full, lower-cased path without a trailing separator — one key per repository
    /// however its path is spelled.
    /// </summary>
    private static string Normalize(string target)
        => Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();

    /// <summary>
    /// Associate <paramref name="passphrase"/> with a repository target.
    /// Overwrites any existing entry for the same target.
    /// </summary>
    public void Save(string target, string passphrase)
    {
        // An empty passphrase is refused rather than stored.
        if (string.IsNullOrEmpty(passphrase)) throw new ArgumentException("passphrase is required", nameof(passphrase));
        var map = Load();
        // Keys are normalised, so "D:\Repo\" and "d:\repo" share one entry, and saving either one
        // replaces it rather than adding another.
        map[Normalize(target)] = Convert.ToBase64String(
            _protector.Protect(Encoding.UTF8.GetBytes(passphrase)));
        // The whole map is read, changed and written back on every save.
        Write(map);
    }

    /// <summary>
    /// Recover the passphrase stored for a repository <paramref name="target"/>.
    /// Returns <c>false</c> when none is stored or the blob no longer unprotects.
    /// </summary>
    public bool TryGet(string target, out string? passphrase)
    {
        passphrase = null;
        // A missing file or absent key returns false without calling the protector.
        if (!Load().TryGetValue(Normalize(target), out var blob)) return false;
        try
        {
            // Bad base64 and a failed unprotect both end in the catch and read as nothing stored.
            passphrase = Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(blob)));
            return true;
        }
        catch
        {
            return false; // wrong account/moved profile — no stored passphrase
        }
    }

    /// <summary>
    /// Drop the entry for a repository target. Returns <c>true</c> if one was removed,
    /// <c>false</c> if none existed.
    /// </summary>
    public bool Remove(string target)
    {
        var map = Load();
        // Nothing is written when the key was absent.
        if (!map.Remove(Normalize(target))) return false;
        Write(map);
        return true;
    }

    /// <summary>
    /// A missing file or a JSON literal null reads as an empty map; malformed JSON throws.
    /// </summary>
    private Dictionary<string, string> Load()
        => File.Exists(_file)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_file), Options)
              ?? new Dictionary<string, string>()
            : new Dictionary<string, string>();

    private void Write(Dictionary<string, string> map)
        => File.WriteAllText(_file, JsonSerializer.Serialize(map, Options));
}
