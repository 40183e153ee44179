using System.Diagnostics;

namespace CybeVo.Infrastructure.Imaging;

/// <summary>
/// Runs a PowerShell script in an out-of-process <c>powershell.exe</c> and returns what it
/// printed. The shadow copies and the disk list use it; their scripts print KEY=value lines.
/// </summary>
public static class PowerShellScript
{
    public static string Run(string script)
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
