/*
 * Looks for wireguard.exe and wg.exe in a WireGuard folder under Program Files, giving each full
 * path or null when absent.
 */
namespace Alneto.Core;

using System.IO;

public sealed class WireGuardLocator : IWireGuardLocator
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "WireGuard");

    /// <summary>
    /// Checks the disk on every read, so results can change between reads.
    /// </summary>
    public string? WireGuardExe => File.Exists(Path.Combine(Dir, "wireguard.exe")) ? Path.Combine(Dir, "wireguard.exe") : null;

    public string? WgExe => File.Exists(Path.Combine(Dir, "wg.exe")) ? Path.Combine(Dir, "wg.exe") : null;
}
