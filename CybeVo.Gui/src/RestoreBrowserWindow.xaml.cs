using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CybeVo.App;
using CybeVo.Infrastructure.Repository;

namespace CybeVo.Gui;

/// <summary>
/// Pick files: browse or search one file backup and restore only the checked files. Checks are kept
/// by path, so they survive moving between folders and searches.
/// </summary>
public partial class RestoreBrowserWindow : Window
{
    private readonly ArchiveExplorer _explorer = new();
    private readonly HashSet<string> _checked = new(StringComparer.OrdinalIgnoreCase);
    private string _folder = "";
    private string _snapshotId = "";
    private bool _encrypted;

    public RestoreBrowserWindow()
    {
        InitializeComponent();
    }

    /// <summary>Opens a backup; a later call replaces it and forgets the checks.</summary>
    public void Seed(string folder, string snapshotId, string restoreTo, bool encrypted, string passphrase,
        string theme, string vision)
    {
        _folder = folder;
        _snapshotId = snapshotId;
        _encrypted = encrypted;
        _checked.Clear();
        AppIcons.Apply(this, ThemeAppearance.IsLight(theme));
        FontSize = ResponsiveActions.ParseVision(vision) == VisionMode.LowVision ? 18 : SystemFonts.MessageFontSize;
        Heading.Text = $"Backup {snapshotId} in {folder}";
        RestoreTo.Text = restoreTo;
        Passphrase.Password = passphrase;
        PassphraseRow.Visibility = encrypted ? Visibility.Visible : Visibility.Collapsed;
        Status.Text = "";
        Query.Text = "";
        // Listing needs no passphrase: the file list is readable, the contents are not.
        _explorer.Load(folder, snapshotId);
        ShowExplorer();
    }

    private void ShowExplorer()
    {
        Folders.ItemsSource = _explorer.Folders;
        Files.Children.Clear();
        foreach (var file in _explorer.Files)
        {
            var path = file.Path;
            // A TextBlock rather than a string, so an underscore in a name is not taken as an access key.
            var box = new CheckBox
            {
                Content = new TextBlock { Text = $"{file.Name}  ({file.Length:N0} bytes)" },
                IsChecked = _checked.Contains(path),
                Margin = new Thickness(0, 2, 0, 2),
            };
            box.Checked += (_, _) => _checked.Add(path);
            box.Unchecked += (_, _) => _checked.Remove(path);
            Files.Children.Add(box);
        }
        Note.Text = _explorer.Status;
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        _explorer.Search(Query.Text);
        ShowExplorer();
    }

    private void Up_Click(object sender, RoutedEventArgs e)
    {
        var cut = _explorer.Folder.LastIndexOf('/');
        _explorer.OpenFolder(cut < 0 ? "" : _explorer.Folder[..cut]);
        ShowExplorer();
    }

    private void Folders_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelectedFolder();

    private void Folders_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;   // Enter opens the folder instead of pressing Search
        OpenSelectedFolder();
    }

    private void OpenSelectedFolder()
    {
        if (Folders.SelectedItem is not ArchiveFolderRow row) return;
        _explorer.OpenFolder(row.Path);
        ShowExplorer();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        if (FolderDialogs.Pick(this, "Select the restore folder", RestoreTo.Text) is { } picked)
            RestoreTo.Text = picked;
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var restoreTo = RestoreTo.Text.Trim();
        var passphrase = Passphrase.Password;
        if (_checked.Count == 0) { Status.Text = "Check the files to restore."; return; }
        if (restoreTo.Length == 0) { Status.Text = "Choose a folder to restore into."; return; }
        if (_encrypted && passphrase.Length == 0) { Status.Text = "Type the passphrase for this backup."; return; }
        if (MessageBox.Show(this, $"Restore {_checked.Count} file(s) into {restoreTo}? Files there with the same names can be overwritten.",
                "CybeVo", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        var (folder, snapshotId, wanted) = (_folder, _snapshotId, _checked.ToHashSet(StringComparer.OrdinalIgnoreCase));
        RestoreButton.IsEnabled = false;
        Status.Text = "Restoring…";
        var outcome = "finished";
        try
        {
            var count = await Task.Run(() => RestoreChecked(folder, snapshotId, passphrase, restoreTo, wanted));
            Status.Text = $"Restored {count} file(s) to {restoreTo}.";
        }
        catch (Exception ex)
        {
            Status.Text = "Error: " + ex.Message;
            outcome = "failed";
        }
        finally
        {
            RestoreButton.IsEnabled = true;
        }
        // The main window's History lists it as a "restore-browser" run, which Rerun reopens here.
        Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()?.ViewModel
            .RecordPickFiles(folder, snapshotId, restoreTo, Status.Text, outcome);
    }

    private static int RestoreChecked(string folder, string snapshotId, string passphrase, string restoreTo,
        HashSet<string> wanted)
    {
        var repo = BackupRepository.Open(folder, passphrase.Length == 0 ? null : passphrase, createIfMissing: false);
        // The explorer shows paths with forward slashes; the restore matches the stored spelling
        // (backslashes on Windows), so the checks are mapped back to it.
        var stored = repo.Catalog.ListSnapshots().FirstOrDefault(s => s.Id == snapshotId)?.Files
            .Select(f => f.RelativePath)
            .Where(p => wanted.Contains(p.Replace('\\', '/').Trim('/')))
            .ToList() ?? new List<string>();
        return repo.Restore.RestoreFiles(snapshotId, restoreTo, stored);
    }
}
