using System;
using System.Collections.Generic;

namespace CybeVo.Core.Model;

/// <summary>
/// The settings we remember: your backup folder, your sync folders, your drive
/// repository, whether you asked Encrypt on, and so on.
/// </summary>
public sealed record AppSettings
{
    public const int DefaultMaxRecent = 8;
    public string LastSource { get; init; } = "";
    public string LastTarget { get; init; } = "";
    public string ExcludeText { get; init; } = "";
    public bool EncryptEnabled { get; init; }
    public bool RecaptureChanged { get; init; }
    public bool UseVss { get; init; }
    public string Theme { get; init; } = "system";
    public string Vision { get; init; } = "standard";
    public bool SetupSkipped { get; init; }
    public string SyncMode { get; init; } = "Mirror";
    public string ConflictPolicy { get; init; } = "NewerWins";
    public string ContributePaths { get; init; } = "";
    public string ContributeNote { get; init; } = "";
    public string FileSource { get; init; } = "";
    public string FileTarget { get; init; } = "";
    public string DiskRepo { get; init; } = "";
    public string RestoreFilesRepo { get; init; } = "";
    public string ImageRepo { get; init; } = "";
    public string SyncSource { get; init; } = "";
    public string SyncTarget { get; init; } = "";
    public IReadOnlyList<string> RecentTargets { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RecentSources { get; init; } = Array.Empty<string>();

    /// <summary>
    /// New last-used target with the recent list advanced: most recent first,
    /// trimmed to <paramref name="max"/>, empty values left out. The list is
    /// "pick up where you left off": a folder where a job ran goes on top.
    /// </summary>
    public AppSettings WithRecentTarget(string target, int max = AppSettings.DefaultMaxRecent)
    {
        // Blank input changes neither LastTarget nor the list.
        if (string.IsNullOrWhiteSpace(target))
        {
            return this;
        }
        var normalized = FolderPath.Normalize(target);
        // Promote normalizes the raw text itself, so the list head and LastTarget hold the same
        // form.
        return this with { LastTarget = normalized, RecentTargets = Promote(RecentTargets, target, max) };
    }

    public AppSettings WithRecentSource(string source, int max = AppSettings.DefaultMaxRecent)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return this;
        }
        var normalized = FolderPath.Normalize(source);
        return this with { LastSource = normalized, RecentSources = Promote(RecentSources, source, max) };
    }

    /// <summary>
    /// Remember one screen's final pair under its OWN key, plus the generic
    /// last-used pair and the shared folder lists, so reopening any screen
    /// lands on what its job last used.
    /// Per-screen keys: the file-folder backup and the file sync keep a pair;
    /// the disk backup, the file restore and the disk restore keep their
    /// repository. Screen ids are the client's: "disk", "sync", "file",
    /// "restorefiles", "restoredisk".
    /// </summary>
    public AppSettings RememberScreen(string screen, string source, string target)
    {
        var normalizedSource = FolderPath.Normalize(source);
        var normalizedTarget = FolderPath.Normalize(target);
        var settings = screen switch
        {
            "disk" => this with { DiskRepo = normalizedTarget },
            "restorefiles" => this with { RestoreFilesRepo = normalizedTarget },
            "restoredisk" => this with { ImageRepo = normalizedTarget },
            "sync" => this with { SyncSource = normalizedSource, SyncTarget = normalizedTarget },
            "file" => this with { FileSource = normalizedSource, FileTarget = normalizedTarget },
            _ => this,
        };
        // The generic last-used pair follows the file-folder screen once that screen has values.
        // Until then it keeps its previous value.
        var generalSource = settings.FileSource.Length > 0 ? settings.FileSource : LastSource;
        var generalTarget = settings.FileTarget.Length > 0 ? settings.FileTarget : LastTarget;
        if (screen == "file")
        {
            // Only the file screen sets the generic pair directly, and a blank source or target
            // leaves that half as it was.
            return settings.WithRecentSource(normalizedSource).WithRecentTarget(normalizedTarget);
        }
        // Sync advances both recent lists, and the with then restores the generic pair. After a
        // file job from C:\a to D:\b, a sync from E:\s leaves LastSource as 'C:\a' but puts 'E:\s'
        // first in RecentSources.
        if (screen == "sync")
        {
            return settings.WithRecentSource(normalizedSource).WithRecentTarget(normalizedTarget)
                with { LastSource = generalSource, LastTarget = generalTarget };
        }
        // Repository screens feed only the target list, and an empty repository adds nothing.
        if (screen == "disk" || screen == "restorefiles" || screen == "restoredisk")
        {
            var advanced = normalizedTarget.Length > 0 ? settings.WithRecentTarget(normalizedTarget) : settings;
            return advanced with { LastSource = generalSource, LastTarget = generalTarget };
        }
        // An unknown screen id changes nothing.
        return settings;
    }

    private static IReadOnlyList<string> Promote(IReadOnlyList<string> list, string item, int max)
    {
        // List members are stored normalized: the same folder written with a
        // trailing separator or a different case is still one folder.
        var promoted = new List<string> { FolderPath.Normalize(item) };
        // Only entries naming the same folder as the new item are dropped, and the rest keep their
        // order. For example, ['D:\b','E:\c'] promoting 'e:\c\' gives ['e:\c','D:\b'].
        foreach (var x in list)
        {
            if (!FolderPath.Same(x, item))
            {
                promoted.Add(FolderPath.Normalize(x));
            }
        }
        // A negative max makes RemoveRange throw. A max of 0 empties the list, dropping even the
        // new item.
        if (promoted.Count > max)
        {
            promoted.RemoveRange(max, promoted.Count - max);
        }
        return promoted;
    }
}
