using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace CybeVo.Gui;

public static class FolderDialogs
{
    /// <summary>The folder the user picked, or null when the dialog was canceled.</summary>
    public static string? Pick(Window owner, string title, string? start)
    {
        var dialog = new OpenFolderDialog { Title = title };
        // A typed path that does not exist yet would make the dialog fail to open there.
        if (!string.IsNullOrWhiteSpace(start) && Directory.Exists(start))
            dialog.InitialDirectory = start;
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }
}
