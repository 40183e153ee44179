using CybeVo.Core.Abstractions;
using CybeVo.Infrastructure;
using CybeVo.Infrastructure.Imaging;
using CybeVo.Infrastructure.Imaging.Vss;
using CybeVo.Infrastructure.Repository;

namespace CybeVo.App;

/// <summary>
/// A physical disk as the disk screens list it. <see cref="Indicators"/> says why the disk
/// cannot be a restore target (Windows, a page file or boot files on it); such a disk can still
/// be read. <see cref="BrowseRoots"/> is its drive letters as "E:\;F:\".
/// </summary>
public sealed record DiskRow(int Number, string Label, bool CanRead, bool CanWrite, string Indicators, string BrowseRoots, long Size);

/// <summary>Disk images: the disk list, imaging a disk into the repository and writing an image back.</summary>
public sealed partial class MainViewModel
{
    private readonly Func<IReadOnlyList<DiskRow>>? _listDisks;
    private readonly Func<int, IVolumeSource> _openDiskSource;
    private readonly Func<int, IVolumeTarget> _openDiskTarget;

    /// <summary>
    /// One block of KEY=value lines per disk, for <see cref="ParseDisks"/>. A disk is marked when
    /// it holds the Windows folder, a page file, or the partitions Windows starts from.
    /// </summary>
    private const string DiskScript = """
        $ErrorActionPreference='Stop'
        $pages = @(Get-CimInstance Win32_PageFileUsage -ErrorAction SilentlyContinue | ForEach-Object { $_.Name })
        foreach ($d in @(Get-Disk | Sort-Object Number)) {
            Write-Output ('DISK=' + $d.Number)
            Write-Output ('NAME=' + $d.FriendlyName)
            Write-Output ('SIZE=' + $d.Size)
            if ($d.IsBoot -or $d.IsSystem) { Write-Output 'BOOT=1' }
            foreach ($p in @(Get-Partition -DiskNumber $d.Number -ErrorAction SilentlyContinue)) {
                if ($p.IsSystem) { Write-Output 'BOOT=1' }
                $letter = [string]$p.DriveLetter
                if ($letter -notmatch '^[A-Za-z]$') { continue }
                Write-Output ('LETTER=' + $letter)
                if ($env:SystemRoot -like "${letter}:*") { Write-Output ('WINDOWS=' + $env:SystemRoot) }
                foreach ($f in $pages) { if ($f -like "${letter}:*") { Write-Output ('PAGEFILE=' + $f) } }
            }
        }
        """;

    private bool _canSeeDisks;
    /// <summary>Raw disks open only for an administrator; without that no disk is listed.</summary>
    public bool CanSeeDisks { get => _canSeeDisks; set => Set(ref _canSeeDisks, value); }

    private bool _disksLoading;
    public bool DisksLoading { get => _disksLoading; private set => Set(ref _disksLoading, value); }

    private DiskRow[] _disks = [];
    public DiskRow[] Disks
    {
        get => _disks;
        private set
        {
            Set(ref _disks, value);
            ReadDiskOptions = value.Where(d => d.CanRead).Select(d => new UiOption(d.Number.ToString(), d.Label)).ToList();
            WriteDiskOptions = value.Where(d => d.CanWrite).Select(d => new UiOption(d.Number.ToString(), d.Label)).ToList();
            // A selection that is gone falls back to the first disk that fits.
            if (!value.Any(d => d.CanRead && d.Number == ShownDiskNumber))
                SelectDisk(value.FirstOrDefault(d => d.CanRead)?.Number ?? -1);
            if (!value.Any(d => d.CanWrite && d.Number == ShownRestoreDisk))
                SelectRestoreDisk(value.FirstOrDefault(d => d.CanWrite)?.Number ?? -1);
            OnPropertyChanged(nameof(DiskConfirm));
            OnPropertyChanged(nameof(DiskTargetNote));
        }
    }

    private IReadOnlyList<UiOption> _readDiskOptions = [];
    public IReadOnlyList<UiOption> ReadDiskOptions { get => _readDiskOptions; private set => Set(ref _readDiskOptions, value); }

    private IReadOnlyList<UiOption> _writeDiskOptions = [];
    /// <summary>Only disks that can be the target: no Windows, page file or boot files on them.</summary>
    public IReadOnlyList<UiOption> WriteDiskOptions { get => _writeDiskOptions; private set => Set(ref _writeDiskOptions, value); }

    private IReadOnlyList<UiOption> _diskImageOptions = [];
    public IReadOnlyList<UiOption> DiskImageOptions { get => _diskImageOptions; private set => Set(ref _diskImageOptions, value); }

    private int _shownDiskNumber = -1;
    public int ShownDiskNumber { get => _shownDiskNumber; private set => Set(ref _shownDiskNumber, value); }

    private int _shownRestoreDisk = -1;
    public int ShownRestoreDisk { get => _shownRestoreDisk; private set => Set(ref _shownRestoreDisk, value); }

    private string _shownImageId = "";
    public string ShownImageId { get => _shownImageId; private set => Set(ref _shownImageId, value); }

    /// <summary>The question for the selected disk and Destination, shown on the disk screen.</summary>
    public string DiskConfirm => Disks.FirstOrDefault(d => d.Number == ShownDiskNumber) is { } disk && Destination.Length > 0
        ? FormatDiskConfirm(disk, Destination)
        : "";

    /// <summary>Why the disks missing from the target list are missing.</summary>
    public string DiskTargetNote => string.Join(" ", Disks.Where(d => !d.CanWrite).Select(FormatDiskTargetNote));

    public void SelectDisk(int number)
    {
        ShownDiskNumber = number;
        OnPropertyChanged(nameof(DiskConfirm));
    }

    public void SelectRestoreDisk(int number) => ShownRestoreDisk = number;

    public void SelectImage(string? id) => ShownImageId = id ?? "";

    public static string FormatDiskConfirm(DiskRow disk, string destination)
        => $"Image {disk.Label} into {destination}. CybeVo reads the whole disk ({Gigabytes(disk.Size)}) and writes "
           + "only in the repository. Nothing is written to the source disk.";

    public static string FormatDiskTargetNote(DiskRow disk)
        => $"{disk.Label} cannot be the target: "
           + (disk.Indicators.Length > 0 ? disk.Indicators : "it cannot be written.");

    /// <summary>Lists the disks in the background; the window calls it on open, on a device change and on Refresh.</summary>
    public async Task RefreshDisksAsync()
    {
        if (!CanSeeDisks || _listDisks is null)
        {
            Disks = [];
            DiskPageNote = !CanSeeDisks
                ? "Reading or writing a whole disk needs administrator access. Restart CybeVo as administrator to list the disks."
                : "Disk images are made on Windows. There are no disks to list here.";
            return;
        }
        DisksLoading = true;
        try
        {
            Disks = (await Task.Run(_listDisks)).ToArray();
            DiskPageNote = Disks.Length == 0 ? "No disks were found." : "";
        }
        catch (Exception ex)
        {
            Report("Error: the disks could not be listed (" + ex.Message + ")");
        }
        finally
        {
            DisksLoading = false;
        }
    }

    private static IReadOnlyList<DiskRow> ListWindowsDisks() => ParseDisks(WmiFileShadow.RunPowerShell(DiskScript));

    /// <summary>Turns the disk script's KEY=value lines into rows; a DISK line starts each disk.</summary>
    public static DiskRow[] ParseDisks(string output)
    {
        var rows = new List<DiskRow>();
        int number = -1;
        var name = "";
        long size = 0;
        var letters = new List<string>();
        var holds = new List<string>();

        void Finish()
        {
            if (number < 0) return;
            var label = string.Join(" · ", new[] { "Disk " + number, name, Gigabytes(size), string.Join(" ", letters.Select(l => l + ":")) }
                .Where(part => part.Length > 0));
            rows.Add(new DiskRow(number, label, size > 0, size > 0 && holds.Count == 0, string.Join(" ", holds.Distinct()),
                string.Join(";", letters.Select(l => l + @":\")), size));
            (name, size) = ("", 0);
            letters.Clear();
            holds.Clear();
        }

        foreach (var line in output.Split('\n'))
        {
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var value = line[(eq + 1)..].Trim();
            switch (line[..eq].Trim())
            {
                case "DISK":
                    Finish();
                    number = int.TryParse(value, out var n) ? n : -1;
                    break;
                case "NAME": name = value; break;
                case "SIZE": long.TryParse(value, out size); break;
                case "LETTER": letters.Add(value.ToUpperInvariant()); break;
                case "WINDOWS": holds.Add($"Holds Windows ({value})."); break;
                case "PAGEFILE": holds.Add($"Holds a page file ({value})."); break;
                case "BOOT": holds.Add("Holds boot files."); break;
            }
        }
        Finish();
        return rows.ToArray();
    }

    private static string Gigabytes(long bytes) => $"{bytes / 1e9:0.0} GB";

    private static string DiskDevice(int number) => @"\\.\PhysicalDrive" + number;

    /// <summary>Images the disk into Destination. Refused while the licence refuses backups.</summary>
    public Task DiskBackupAsync(int diskNumber)
    {
        if (!BackupAllowed()) return Task.CompletedTask;
        var disk = Disks.FirstOrDefault(d => d.Number == diskNumber);
        if (disk is not { CanRead: true })
            return Refused("Select a disk that can be read.");
        if (string.IsNullOrWhiteSpace(Destination))
            return Refused("Choose a destination folder for the disk image.");
        var set = WriteSet(DiskDevice(diskNumber));
        if (WritePassphraseMissing(set) is { } missing) return Refused(missing);
        var destination = Destination;
        var passphrase = WritePassphrase(set);
        return RunAsync("Disk backup", Choices("backup-disk") with { DiskNumber = diskNumber }, "bytes", ct =>
        {
            // Checked before anything opens, so the self-test never reads a disk.
            if (_sandbox) throw new Refusal("Sandbox blocked the disk backup.");
            var repo = BackupRepository.Open(destination, passphrase, createIfMissing: true,
                sourceName: BackupRepository.DeriveSourceName(DiskDevice(diskNumber)));
            if (repo.IsEncrypted && !repo.HasKey) throw new Refusal(NeedPassphrase);
            var source = _openDiskSource(diskNumber);
            var total = source.Length;
            var result = repo.ImageBackup.Image(source, ct, new Callback<long>(bytes => Step(bytes, total, disk.Label, bytes)));
            ShownImageId = result.ImageId;
            return $"Disk {diskNumber} imaged as {result.ImageId}: {Gigabytes(result.TotalBytes)} read, "
                   + $"{Gigabytes(result.BytesStored)} of new blocks stored.";
        });
    }

    /// <summary>
    /// Writes an image from Destination over the whole disk. Only after the window's WIPE DRIVE
    /// confirmation, and never onto a disk that holds Windows, a page file or boot files.
    /// </summary>
    public Task DiskRestoreAsync(int diskNumber, string imageId, bool confirmed)
    {
        if (!confirmed) return Refused("Type WIPE DRIVE to confirm.");
        var disk = Disks.FirstOrDefault(d => d.Number == diskNumber);
        if (disk is null) return Refused("Select the disk the image should replace.");
        if (!disk.CanWrite) return Refused(FormatDiskTargetNote(disk));
        var image = RepoHistory.Images(Destination).FirstOrDefault(i => i.Id == imageId);
        if (image is null) return Refused("Select a disk image to restore.");
        if (RepoHistory.AnyEncrypted(image.Repository) && Password.Length == 0) return Refused(NeedPassphrase);
        if (disk.Size > 0 && image.TotalBytes > disk.Size)
            return Refused($"The image ({Gigabytes(image.TotalBytes)}) is larger than {disk.Label}.");
        var passphrase = Password.Length > 0 ? Password : null;
        var choices = Choices("restore-disk") with { DiskNumber = diskNumber, ImageId = imageId };
        return RunAsync("Disk restore", choices, "bytes", ct =>
        {
            if (_sandbox) throw new Refusal("Sandbox blocked the disk restore.");
            var repo = BackupRepository.Open(image.Repository, passphrase, createIfMissing: false);
            if (repo.IsEncrypted && !repo.HasKey) throw new Refusal(NeedPassphrase);
            repo.ImageBackup.RestoreImage(imageId, _openDiskTarget(diskNumber), ct,
                progress: new Callback<long>(bytes => Step(bytes, image.TotalBytes, disk.Label, bytes)));
            return $"Disk {diskNumber} restored from {imageId}: {Gigabytes(image.TotalBytes)} written.";
        });
    }

    private Task Refused(string why)
    {
        Report(why);
        return Task.CompletedTask;
    }

    /// <summary>The disk images under Destination, newest first; the selection stays when it is still there.</summary>
    partial void RefreshImages()
    {
        var images = RepoHistory.Images(Destination);
        DiskImageOptions = images
            .Select(i => new UiOption(i.Id, $"{LocalClock.Format(i.CreatedUtc)} · {i.SourceId} · {Gigabytes(i.TotalBytes)} · {i.Id}"))
            .ToList();
        SelectImage(images.Any(i => i.Id == ShownImageId) ? ShownImageId : images.FirstOrDefault()?.Id);
        DiskRestoreNote = string.IsNullOrWhiteSpace(Destination) || images.Count > 0 ? "" : "No disk images were found in this folder.";
    }

    /// <summary>A disk task's disk goes back as the source or the target; its image is selected too.</summary>
    partial void ApplyDiskChoices(ActionChoices choices)
    {
        if (choices.DiskNumber is { } number)
        {
            if (choices.Task == "restore-disk") SelectRestoreDisk(number);
            else SelectDisk(number);
        }
        if (!string.IsNullOrEmpty(choices.ImageId)) SelectImage(choices.ImageId);
    }
}
