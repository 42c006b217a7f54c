using System.IO;

namespace Alneto.Core;

/// <summary>The removable drives Windows has ready (USB sticks, SD cards), from <see cref="DriveInfo"/>.</summary>
public sealed class SystemDriveLister : IDriveLister
{
    public IReadOnlyList<RemovableDrive> List() => DriveInfo.GetDrives()
        .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
        .Select(d => new RemovableDrive(d.RootDirectory.FullName, d.VolumeLabel, d.TotalSize))
        .ToList();
}
