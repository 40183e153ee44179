/*
 * Checks MainViewModel's disk page and its update check. The disk tests parse the disk script's
 * KEY=VALUE listing into rows with read and write rules and texts, run disk imaging and restore
 * end to end over image files, and cover the sandbox and refusal paths. The update test keeps an
 * installer only when its SHA-256 matches the manifest. The view model is built with injected
 * delegates for listing disks, opening a source and opening a target, so disks here are plain
 * files. The update test serves the manifest and the installer from a local HttpListener on a free
 * loopback port.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using CybeVo.App;
using CybeVo.Core.Abstractions;
using CybeVo.Infrastructure.Imaging;
using CybeVo.Infrastructure.Repository;
using CybeVo.Infrastructure.Settings;

namespace CybeVo.Tests;

public class DiskAndUpdateTests : IDisposable
{
    /// <summary>What the disk script prints on a PC with a Windows disk, an unplugged card reader and a USB stick.</summary>
    private const string Listing = """
        DISK=0
        NAME=NVMe SSD
        SIZE=512110190592
        BOOT=1
        LETTER=C
        WINDOWS=C:\Windows
        PAGEFILE=C:\pagefile.sys
        DISK=1
        NAME=Card reader
        SIZE=0
        DISK=2
        NAME=USB Stick
        SIZE=64023257088
        LETTER=e
        LETTER=F
        """;

    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void Disk_listing_becomes_rows_and_the_texts_say_what_happens()
    {
        // The listing is fed with CRLF line ends here and with LF in the refusal test, and both
        // parse the same.
        var rows = MainViewModel.ParseDisks(Listing.Replace("\n", "\r\n"));

        Assert.Equal([0, 1, 2], rows.Select(r => r.Number));
        var (windows, empty, usb) = (rows[0], rows[1], rows[2]);
        // The Windows disk can be read but not written, the zero-size card reader can be neither
        // read nor written, and the USB stick can be written and has no warnings.
        Assert.True(windows.CanRead);
        Assert.False(windows.CanWrite);
        Assert.Equal(@"Holds boot files. Holds Windows (C:\Windows). Holds a page file (C:\pagefile.sys).", windows.Indicators);
        Assert.False(empty.CanRead || empty.CanWrite);
        Assert.True(usb.CanWrite);
        Assert.Equal("", usb.Indicators);
        // Drive letters are upper-cased and joined with ';' as roots. The 64,023,257,088-byte size
        // shows as 64.0 GB in decimal units, and the Replace lets a decimal comma pass too.
        Assert.Equal(@"E:\;F:\", usb.BrowseRoots);
        Assert.Equal("Disk 2 · USB Stick · 64.0 GB · E: F:", usb.Label.Replace(',', '.'));

        // The restore confirmation and the target note both say what will or cannot happen, and
        // the note names the Windows path that rules the disk out.
        Assert.Contains("Nothing is written to the source disk", MainViewModel.FormatDiskConfirm(usb, @"D:\Backups"));
        var note = MainViewModel.FormatDiskTargetNote(windows);
        Assert.Contains("cannot be the target", note);
        Assert.Contains(@"Holds Windows (C:\Windows).", note);
    }

    [Fact]
    public async Task Disk_backup_and_restore_run_end_to_end()
    {
        var (disk, copy, bytes) = StandIns();
        // Both openers wrap the files as raw devices, and the listed disks get the file length as
        // their size.
        var vm = ViewModel(sandbox: false, n => new RawDeviceVolumeSource(disk), n => new RawDeviceVolumeTarget(copy), bytes.Length);
        await vm.RefreshDisksAsync();
        vm.Destination = _dir["repo"];

        await vm.DiskBackupAsync(1);
        // The status names the new image. Progress reaches the full byte count, the image becomes
        // the only restore option and the shown one, and history records the task and disk.
        Assert.StartsWith("Disk 1 imaged as img-", vm.Status);
        Assert.False(vm.IsBusy);
        Assert.Equal(bytes.Length, vm.Progress);
        var image = Assert.Single(vm.DiskImageOptions).Value;
        Assert.Equal(image, vm.ShownImageId);
        Assert.Equal(("backup-disk", 1), (vm.History[0].Choices.Task, vm.History[0].Choices.DiskNumber));

        // A confirmed restore onto disk 2 writes the exact source bytes into the zeroed copy file
        // and records the task, disk and image.
        await vm.DiskRestoreAsync(2, image, confirmed: true);
        Assert.StartsWith("Disk 2 restored from " + image, vm.Status);
        Assert.Equal(bytes, File.ReadAllBytes(copy));
        var restore = vm.History[0].Choices;
        Assert.Equal(("restore-disk", 2, image), (restore.Task, restore.DiskNumber, restore.ImageId));
    }

    [Fact]
    public async Task Sandbox_blocks_both_disk_runs_without_opening_a_disk()
    {
        var (disk, copy, bytes) = StandIns();
        // The image is made directly through the repository, so the restore has a real image to be
        // blocked on.
        var image = BackupRepository.Open(_dir["repo"]).ImageBackup.Image(new FileVolumeSource(disk)).ImageId;
        // Both openers throw if called, so any attempt to reach a disk would fail the test.
        Func<int, IVolumeSource> neverRead = _ => throw new InvalidOperationException("a disk was opened");
        var vm = ViewModel(sandbox: true, neverRead, _ => throw new InvalidOperationException("a disk was opened"), bytes.Length);
        await vm.RefreshDisksAsync();
        vm.Destination = _dir["repo"];

        await vm.DiskBackupAsync(1);
        Assert.Equal("Sandbox blocked the disk backup.", vm.Status);
        await vm.DiskRestoreAsync(2, image, confirmed: true);
        Assert.Equal("Sandbox blocked the disk restore.", vm.Status);
        Assert.Empty(vm.History);
        // After both blocks the copy is still all zeros, history is empty and the repository still
        // holds only the one image.
        Assert.Equal(new byte[bytes.Length], File.ReadAllBytes(copy));
        Assert.Single(RepoHistory.Images(_dir["repo"]));
    }

    [Fact]
    public async Task Disk_runs_refuse_what_they_must_not_do()
    {
        var vm = new MainViewModel(new SettingsStore(_dir["settings/settings.json"]), listDisks: () => MainViewModel.ParseDisks(Listing));
        await vm.RefreshDisksAsync();
        // Without CanSeeDisks nothing is listed, and the page note mentions administrator rights.
        Assert.Empty(vm.Disks);
        Assert.Contains("administrator", vm.DiskPageNote);

        vm.CanSeeDisks = true;
        await vm.RefreshDisksAsync();
        // The empty card reader is left out of the read options, only the USB stick can be
        // written, and the target note names the Windows disk.
        Assert.Equal(["0", "2"], vm.ReadDiskOptions.Select(o => o.Value));
        Assert.Equal("2", Assert.Single(vm.WriteDiskOptions).Value);
        Assert.Contains("Disk 0 · NVMe SSD", vm.DiskTargetNote);

        // Refusals come in order: the typed confirmation, then the target disk, then the image
        // selection.
        await vm.DiskRestoreAsync(2, "img-x", confirmed: false);
        Assert.Equal("Type WIPE DRIVE to confirm.", vm.Status);
        await vm.DiskRestoreAsync(0, "img-x", confirmed: true);
        Assert.Contains("cannot be the target", vm.Status);
        vm.Destination = _dir["repo"];
        await vm.DiskRestoreAsync(2, "img-x", confirmed: true);
        Assert.Equal("Select a disk image to restore.", vm.Status);
        vm.RefreshCommand.Execute(null);
        // Refreshing on a repository folder with no images sets this restore note.
        Assert.Equal("No disk images were found in this folder.", vm.DiskRestoreNote);

        // Applying a restore-disk history entry shows disk 1 as the restore disk and img-y as the
        // image, while the backup disk number reads 0.
        vm.ApplyChoices(new ActionChoices { Task = "restore-disk", DiskNumber = 1, ImageId = "img-y" });
        Assert.Equal((0, 1, "img-y"), (vm.ShownDiskNumber, vm.ShownRestoreDisk, vm.ShownImageId));

        // Once the key is marked off, a disk backup stops with the licence status as its message
        // and records nothing.
        vm.MarkKeyOff("abuse");
        await vm.DiskBackupAsync(2);
        Assert.Equal(vm.LicenseStatus, vm.Status);
        Assert.Empty(vm.History);
    }

    [Fact]
    public async Task Update_check_keeps_only_an_installer_that_matches_its_digest()
    {
        var installer = Encoding.UTF8.GetBytes("pretend installer");
        var port = FreePort();
        var manifest = "";
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // The handler returns the current manifest for /releases.json and the installer bytes for
        // any other path, so each check below sees the manifest string set just before it.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath == "/releases.json" ? Encoding.UTF8.GetBytes(manifest) : installer;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        // Builds a one-release manifest whose sha256 is the hex digest of the given bytes. The $$
        // raw string keeps the single braces as JSON text and uses double braces for values.
        string Release(string version, byte[] digestOf) =>
            $$"""{"releases":[{"version":"{{version}}","channel":"stable","notes":"","url":"http://127.0.0.1:{{port}}/setup.exe","sha256":"{{Convert.ToHexString(SHA256.HashData(digestOf))}}"}]}""";
        var vm = new MainViewModel(new SettingsStore(_dir["settings/settings.json"]), updateManifestUrl: $"http://127.0.0.1:{port}/releases.json");

        manifest = Release("0.0.1", installer);
        // Version 0.0.1 is no newer than the running app, so nothing is downloaded.
        await vm.CheckForUpdatesAsync();
        Assert.Equal("You have the newest version.", vm.Status);

        // The digest belongs to other bytes, so the downloaded installer is refused and no ready
        // path is set.
        manifest = Release("99.0", Encoding.UTF8.GetBytes("something else"));
        await vm.CheckForUpdatesAsync();
        Assert.Contains("refused", vm.Status);
        Assert.Equal("", vm.ReadyInstallerPath);

        // A matching digest keeps the installer, saved under the settings folder.
        manifest = Release("99.0", installer);
        await vm.CheckForUpdatesAsync();
        Assert.Contains("verified", vm.Status);
        Assert.Equal(installer, File.ReadAllBytes(vm.ReadyInstallerPath));
        Assert.StartsWith(_dir["settings"], vm.ReadyInstallerPath);

        manifest = "not json";
        // A manifest that is not JSON surfaces as an error status.
        await vm.CheckForUpdatesAsync();
        Assert.StartsWith("Error: ", vm.Status);
    }

    /// <summary>A disk with a part-sector tail, and a zeroed disk of the same size to restore onto.</summary>
    private (string Disk, string Copy, byte[] Bytes) StandIns()
    {
        // 3 × 1024 × 1024 + 1536 = 3,147,264 bytes from a fixed seed, with a second all-zero file
        // of the same length.
        var bytes = new byte[3 * 1024 * 1024 + 1536];
        new Random(5).NextBytes(bytes);
        File.WriteAllBytes(_dir["disk1.img"], bytes);
        File.WriteAllBytes(_dir["disk2.img"], new byte[bytes.Length]);
        return (_dir["disk1.img"], _dir["disk2.img"], bytes);
    }

    /// <summary>
    /// Lists disks 1 and 2 at the given size and sets CanSeeDisks, so the disk page is usable
    /// without rights checks.
    /// </summary>
    private MainViewModel ViewModel(bool sandbox, Func<int, IVolumeSource> open, Func<int, IVolumeTarget> write, long size) =>
        new(new SettingsStore(_dir["settings/settings.json"]), sandbox,
            () => MainViewModel.ParseDisks($"DISK=1\nNAME=Source\nSIZE={size}\nDISK=2\nNAME=Target\nSIZE={size}\n"), open, write)
        {
            CanSeeDisks = true,
        };

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port, and the probe stops at once so the HttpListener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
