using System.Diagnostics;

namespace Alneto.Core;

/// <summary>Real process API backed by <see cref="Process"/>.</summary>
public sealed class SystemProcessApi : IProcessApi
{
    public string? GetProcessName(int pid)
    {
        try { return Process.GetProcessById(pid).ProcessName; }
        catch (ArgumentException) { return null; }
    }

    public void Kill(int pid)
    {
        using var p = Process.GetProcessById(pid);
        p.Kill(entireProcessTree: false);
    }
}
