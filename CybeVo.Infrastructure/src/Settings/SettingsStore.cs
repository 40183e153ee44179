using System.Text.Json;
using CybeVo.Core.Model;

namespace CybeVo.Infrastructure.Settings;

/// <summary>
/// Keeps <see cref="AppSettings"/> as one JSON file, by default
/// <c>%LOCALAPPDATA%\CybeVo\settings.json</c>. A missing file loads the defaults.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _file;

    public SettingsStore(string? file = null)
    {
        // Made absolute once, so FilePath does not depend on a later working directory.
        _file = Path.GetFullPath(file ?? DefaultFile);
    }

    public static string DefaultFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CybeVo", "settings.json");

    public string FilePath => _file;

    /// <summary>
    /// A file holding JSON null loads the defaults; malformed JSON throws JsonException.
    /// </summary>
    public AppSettings Load()
        => File.Exists(_file)
            ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_file), Options) ?? new AppSettings()
            : new AppSettings();

    public void Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The folder is created before writing; the whole file is replaced on each save.
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(settings, Options));
    }
}
