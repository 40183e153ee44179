using System.IO;
using System.Windows;
using CybeVo.Infrastructure.Crypto;
using CybeVo.Infrastructure.Repository;
using Microsoft.Win32;

namespace CybeVo.Gui;

/// <summary>Saves the recovery kit for a repository where the user chooses, as the CLI's recovery-kit does.</summary>
public static class RecoveryKitPrompt
{
    /// <summary>The status line to show: where the kit went, why it did not, or "Error: ...".</summary>
    public static string Save(Window owner, string target)
    {
        if (string.IsNullOrWhiteSpace(target))
            return "Choose a backup folder first.";
        try
        {
            // Opened first, and only to read it, so a folder without a backup says so before any dialog.
            var repo = BackupRepository.Open(target, createIfMissing: false);
            var dialog = new SaveFileDialog
            {
                Title = "Save the recovery kit",
                FileName = "CybeVo recovery kit.txt",
                Filter = "Text files (*.txt)|*.txt",
            };
            if (dialog.ShowDialog(owner) != true)
                return "Recovery kit not saved.";
            File.WriteAllText(dialog.FileName, RecoveryKit.Compose(repo.Root, repo.IsEncrypted));
            return "Recovery kit written to " + dialog.FileName;
        }
        catch (Exception ex)
        {
            return "Error: " + ex.Message;
        }
    }
}
