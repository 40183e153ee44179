namespace CybeVo.Core.Model;

/// <summary>A snapshot of a drive/volume at scan time. No live handle is kept.</summary>
public sealed record DriveSnapshot(string RootPath, string VolumeLabel, bool IsReady);

/// <summary>A stable reference to the volume holding a destination: label + path relative to it.</summary>
public sealed record DriveReference(string VolumeLabel, string RelativePath);

/// <summary>Result of resolving a stored DriveReference against the currently connected drives.</summary>
public sealed record DriveResolution(bool Connected, string? FullPath, string? MatchedRootPath, string Message);
