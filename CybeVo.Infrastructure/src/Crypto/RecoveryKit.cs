namespace CybeVo.Infrastructure.Crypto;

using System;
using System.Text;

/// <summary>
/// The printable you-must-keep text for a repository.
///
/// <para>Contents NEVER include the passphrase or any secret (the kit must be safe
/// to leave in the repo). Pure text composition; the caller writes it.</para>
/// </summary>
public static class RecoveryKit
{
    /// <summary>Compose the kit text for a repository at <paramref name="repositoryRoot"/>;
    /// <paramref name="isEncrypted"/> selects the passphrase-custody wording.</summary>
    public static string Compose(string repositoryRoot, bool isEncrypted)
    {
        // Trailing separators are removed first, so "E:\Backups\Repo\" yields "Repo" rather than
        // an empty name.
        var name = Path.GetFileName(repositoryRoot.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        var sb = new StringBuilder();
        sb.AppendLine("CYBEVO — RECOVERY KIT");
        sb.AppendLine("============================");
        sb.AppendLine();
        sb.AppendLine($"Repository : {name}");
        sb.AppendLine($"Location   : {repositoryRoot}");
        // The iteration count here is literal text, not read from
        // PassphraseKeyDeriver.DefaultIterations, so the two must be kept in step by hand.
        sb.AppendLine($"Encrypted  : {(isEncrypted ? "YES (AES-256-GCM; key from PBKDF2-SHA256, 200,000 iterations)" : "no")}");
        sb.AppendLine($"Generated  : {LocalClock.Format(DateTime.UtcNow)}");
        sb.AppendLine();

        if (isEncrypted)
        {
            sb.AppendLine("TO RESTORE YOU NEED YOUR PASSPHRASE.");
            sb.AppendLine("CybeVo NEVER stores your passphrase in readable form. If you lose it, the");
            sb.AppendLine("data in this repository is PERMANENTLY UNRECOVERABLE — there is no reset, no");
            sb.AppendLine("backdoor, and no support path that can recover it.");
            sb.AppendLine();
            sb.AppendLine("Keep your passphrase and this kit somewhere safe and SEPARATE from the backup");
            sb.AppendLine("drive (a password manager, or a printed copy in a safe). Never keep the only copy");
            sb.AppendLine("of the passphrase on the same drive as the backup.");
            sb.AppendLine();
            sb.AppendLine("To restore:");
            // The passphrase appears only as a placeholder. The repository path and the encrypted
            // flag are the only caller input that shapes the text.
            sb.AppendLine("  vbackup restore \"<this repository>\" <snapshotId> <destination> --password <your passphrase>");
        }
        else
        {
            sb.AppendLine("This repository is NOT encrypted; no passphrase is required to restore.");
            sb.AppendLine("To restore:");
            sb.AppendLine("  vbackup restore \"<this repository>\" <snapshotId> <destination>");
        }

        sb.AppendLine();
        sb.AppendLine("This kit contains NO secret — it is safe to keep. Keep your passphrase private.");

        // Nothing is written here; the caller decides where the text goes.
        return sb.ToString();
    }
}
