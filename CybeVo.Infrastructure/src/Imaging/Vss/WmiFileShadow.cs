namespace CybeVo.Infrastructure.Imaging.Vss;

using System.Diagnostics;
using System.IO;

/// <summary>
/// A file-level VSS shadow copy of a local volume, created through
/// <c>Win32_ShadowCopy</c> over PowerShell and deleted again on dispose.
/// </summary>
public sealed class WmiFileShadow : IDisposable
{
    private readonly string _shadowId;

    /// The path on the shadow device corresponding to the source root,
    /// e.g. <c>\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN\</c> for <c>C:\</c>.
    public string ReadRoot { get; }

    private WmiFileShadow(string shadowId, string readRoot)
    {
        _shadowId = shadowId;
        ReadRoot = readRoot;
    }

    /// Create a new file-level shadow of a local path's volume and return the
    /// shadowed path that corresponds to <paramref name="sourceRoot"/>.
    public static WmiFileShadow Open(string sourceRoot)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("VSS shadows are a Windows feature.");

        // A null root becomes "", which NormalizeVolume rejects with ArgumentException.
        var full = Path.GetFullPath(sourceRoot);
        var volume = VssShadowText.NormalizeVolume(Path.GetPathRoot(full) ?? "");

        var output = RunPowerShell(CreateScript(volume));
        var (id, device) = VssShadowText.ParseCreateOutput(output);
        // Both values are needed: Dispose deletes by the id, and the device builds ReadRoot.
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(device))
            throw new IOException($"VSS shadow creation for {volume} did not return a shadow id and device.");

        return new WmiFileShadow(id, VssShadowText.ShadowReadRoot(full, device));
    }

    public void Dispose()
    {
        // Failures are swallowed; the delete script acts only if the id still exists, so a second
        // Dispose does nothing.
        try { RunPowerShell(DeleteScript(_shadowId)); }
        catch { /* best-effort — a leaked shadow is job hygiene, not an error */ }
    }

    /// <summary>
    /// Prints KEY=value lines for ParseCreateOutput; 'Stop' makes a failing cmdlet end the script
    /// with an error instead of printing partial values.
    /// </summary>
    private static string CreateScript(string root) => $$"""
        $ErrorActionPreference='Stop'
        $r = ([WMICLASS]'Win32_ShadowCopy').Create('{{PsQuote(root)}}','ClientAccessible')
        $sc = Get-WmiObject Win32_ShadowCopy | Where-Object { $_.ID -eq $r.ShadowID }
        Write-Output ('SHADOWID=' + $r.ShadowID)
        Write-Output ('DEVICE=' + $sc.DeviceObject)
        """;

    /// <summary>
    /// SilentlyContinue keeps a shadow that is already gone from being an error.
    /// </summary>
    private static string DeleteScript(string shadowId) => $$"""
        $ErrorActionPreference='SilentlyContinue'
        $sc = Get-WmiObject Win32_ShadowCopy | Where-Object { $_.ID -eq '{{PsQuote(shadowId)}}' }
        if ($sc) { $sc.Delete() }
        """;

    /// <summary>
    /// Doubling ' is PowerShell's escape inside single quotes: X:\a'b becomes 'X:\a''b'.
    /// </summary>
    private static string PsQuote(string value) => (value ?? "").Replace("'", "''");

    public static string RunPowerShell(string script)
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
        // Closing input marks the end of the script; PowerShell does not run it before then.
        p.StandardInput.Close();

        // Both streams are drained before WaitForExit, since waiting first could stall on a full
        // pipe.
        var stdout = p.StandardOutput.ReadToEnd();
        var stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new IOException($"powershell exited {p.ExitCode}: {FirstLine(stderr)}");
        return stdout;
    }

    private static string FirstLine(string text)
    {
        var t = (text ?? "").Trim();
        var nl = t.IndexOfAny(['\r', '\n']);
        return nl >= 0 ? t[..nl].Trim() : t;
    }
}
