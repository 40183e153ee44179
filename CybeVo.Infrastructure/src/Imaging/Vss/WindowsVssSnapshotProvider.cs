namespace CybeVo.Infrastructure.Imaging.Vss;

using System.Runtime.Versioning;
using CybeVo.Core.Abstractions;

/// <summary>
/// The in-process Windows Volume Shadow Copy (VSS) snapshot provider.
///
/// The in-process flow through the VSS COM API is not implemented; every call
/// to <see cref="CreateSnapshot"/> throws <see cref="PlatformNotSupportedException"/>.
/// <see cref="WmiVssSnapshotProvider"/> creates snapshots through
/// <c>Win32_ShadowCopy</c> over PowerShell instead.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsVssSnapshotProvider : IVssSnapshotProvider
{
    /// <summary>
    /// Throws on every call before any shadow is created, so there is nothing to dispose; snapshots
    /// come from WmiVssSnapshotProvider.
    /// </summary>
    public IVolumeSnapshotScope CreateSnapshot(string volume) =>
        throw new PlatformNotSupportedException(
            "WindowsVssSnapshotProvider is not implemented yet: a real VSS " +
            "shadow copy needs the IVssBackupComponents COM flow, elevation, " +
            "and a real machine to verify. Use NoVssSnapshotProvider for " +
            "offline/unlocked volumes until this is built and tested on hardware.");
}
