using System.ComponentModel;
using System.Diagnostics;
using CybeVo.Infrastructure.Repository;
using CybeVo.Infrastructure.Updates;

namespace CybeVo.App;

/// <summary>Updates: the release manifest, a verified installer download, and starting it.</summary>
public sealed partial class MainViewModel
{
    /// <summary>The release manifest on the product's update host.</summary>
    public const string UpdateManifestUrl = "https://updates.cybevo.example/releases.json";

    private readonly string _updateManifestUrl;

    private string _readyInstallerPath = "";
    /// <summary>An installer whose SHA-256 matched the manifest; "" when none.</summary>
    public string ReadyInstallerPath { get => _readyInstallerPath; private set => Set(ref _readyInstallerPath, value); }

    /// <summary>
    /// Looks for a newer stable release, downloads its installer and keeps it only when its
    /// SHA-256 matches the manifest, beside the settings under "updates".
    /// </summary>
    public async Task CheckForUpdatesAsync()
    {
        Report("Checking for updates…");
        try
        {
            using var http = new HttpClient();
            var manifest = await UpdateChecker.FetchManifestAsync(http, _updateManifestUrl);
            var current = typeof(MainViewModel).Assembly.GetName().Version?.ToString() ?? "0";
            var check = UpdateChecker.Check(current, "stable", manifest);
            if (!check.UpdateAvailable || check.Latest is not { } release)
            {
                Report("You have the newest version.");
                return;
            }
            var bytes = await http.GetByteArrayAsync(release.Url);
            if (!UpdateChecker.VerifyIntegrity(bytes, release.Sha256))
            {
                ReadyInstallerPath = "";
                Report($"Version {release.Version} was found, but its download did not match the published SHA-256, so it was refused.");
                return;
            }
            var folder = Path.Combine(Path.GetDirectoryName(_settingsStore.FilePath)!, "updates");
            Directory.CreateDirectory(folder);
            var extension = Path.GetExtension(new Uri(release.Url).AbsolutePath);
            var path = Path.Combine(folder, "CybeVo-" + BackupRepository.SanitizeName(release.Version)
                                            + (extension.Length > 0 ? extension : ".exe"));
            await File.WriteAllBytesAsync(path, bytes);
            ReadyInstallerPath = path;
            Report($"Version {release.Version} is downloaded and verified. Install it when you are ready.");
        }
        catch (Exception ex)
        {
            // The window starts this without awaiting it, so every failure must end up in Status.
            Report("Error: " + ex.Message);
        }
    }

    /// <summary>Starts the verified installer through the shell, which opens an .exe or an .msi alike.</summary>
    public void InstallReadyUpdate()
    {
        if (ReadyInstallerPath.Length == 0 || !File.Exists(ReadyInstallerPath))
        {
            Report("No verified update is ready. Check for updates first.");
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(ReadyInstallerPath) { UseShellExecute = true });
            Report("The installer is starting.");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Report("Error: " + ex.Message);
        }
    }
}
