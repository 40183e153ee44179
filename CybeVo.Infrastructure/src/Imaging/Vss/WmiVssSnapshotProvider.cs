/*
 * Turns a volume name into a snapshot scope by running a PowerShell script that creates a
 * Win32_ShadowCopy, parsing the shadow id and device object it prints, and opening that device as
 * an IVolumeSource. The scope keeps only the id, which its Dispose passes to a second script that
 * looks the shadow up and deletes it. Every script goes through RunPowerShell, which turns a
 * failed start or a nonzero exit into IOException.
 */
namespace CybeVo.Infrastructure.Imaging.Vss;

using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using CybeVo.Core.Abstractions;

/// <summary>
/// A real point-in-time VSS snapshot through <c>Win32_ShadowCopy</c>, driven by
/// a PowerShell script piped to an out-of-process <c>powershell.exe</c>.
///
/// The snapshot's device is opened as the volume source; disposing the scope
/// deletes the shadow copy by its id.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WmiVssSnapshotProvider : IVssSnapshotProvider
{
    /// <summary>
    /// Maps a shadow device object to a readable source; the default opens it as a
    /// RawDeviceVolumeSource, and callers can supply another factory.
    /// </summary>
    private readonly Func<string, IVolumeSource> _openDevice;

    public WmiVssSnapshotProvider(Func<string, IVolumeSource>? openDevice = null)
    {
        _openDevice = openDevice ?? (device => new RawDeviceVolumeSource(device));
    }

    public IVolumeSnapshotScope CreateSnapshot(string volume)
    {
        var root = VssShadowText.NormalizeVolume(volume);
        var output = RunPowerShell(CreateScript(root));
        var (id, device) = VssShadowText.ParseCreateOutput(output);
        // Both values are required; the raw output goes into the message so a failed create, whose
        // RETURN line is printed first, can be diagnosed.
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(device))
            throw new IOException($"VSS shadow creation for {root} did not return a shadow id + device. Output:\n{output}");
        return new Scope(id, _openDevice(device));
    }

    /// <summary>
    /// RETURN is printed before it is checked, so a nonzero code still shows in the output; the
    /// throw then stops the script before SHADOWID and DEVICE are written.
    /// </summary>
    private static string CreateScript(string root) => $$"""
        $ErrorActionPreference='Stop'
        $r = ([WMICLASS]'Win32_ShadowCopy').Create('{{PsQuote(root)}}','ClientAccessible')
        Write-Output ('RETURN=' + $r.ReturnValue)
        if ($r.ReturnValue -ne 0) { throw "Win32_ShadowCopy.Create returned $($r.ReturnValue)" }
        $sc = Get-WmiObject Win32_ShadowCopy | Where-Object { $_.ID -eq $r.ShadowID }
        Write-Output ('SHADOWID=' + $r.ShadowID)
        Write-Output ('DEVICE=' + $sc.DeviceObject)
        """;

    /// <summary>
    /// SilentlyContinue makes deleting a shadow that no longer exists a quiet no-op.
    /// </summary>
    private static string DeleteScript(string shadowId) => $$"""
        $ErrorActionPreference='SilentlyContinue'
        $sc = Get-WmiObject Win32_ShadowCopy | Where-Object { $_.ID -eq '{{PsQuote(shadowId)}}' }
        if ($sc) { $sc.Delete() }
        """;

    /// <summary>
    /// Doubles single quotes so the value stays inside a single-quoted PowerShell literal; null
    /// becomes empty.
    /// </summary>
    private static string PsQuote(string value) => (value ?? "").Replace("'", "''");

    private static string RunPowerShell(string script)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command -",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = Process.Start(psi) ?? throw new IOException("could not start powershell.exe");
        p.StandardInput.Write(script);
        // The script arrives on stdin through -Command -; closing the stream marks its end so
        // PowerShell runs it and exits.
        p.StandardInput.Close();

        var stdout = p.StandardOutput.ReadToEnd();
        var stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // Stderr is reported only on failure; a zero exit returns stdout even if errors were
        // written.
        if (p.ExitCode != 0)
            throw new IOException($"powershell exited {p.ExitCode}: {stderr.Trim()}");
        return stdout;
    }

    private sealed class Scope : IVolumeSnapshotScope
    {
        private readonly string _shadowId;
        public IVolumeSource Source { get; }

        public Scope(string shadowId, IVolumeSource source)
        {
            _shadowId = shadowId;
            Source = source;
        }

        /// <summary>
        /// Runs the delete script and swallows any failure, so disposing the scope does not throw.
        /// </summary>
        public void Dispose()
        {
            try { RunPowerShell(DeleteScript(_shadowId)); }
            catch { /* best-effort — a leaked shadow is job hygiene, not an error */ }
        }
    }
}
