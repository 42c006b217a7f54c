using System.Diagnostics;

namespace Alneto.Core;

/// <summary>Real process API backed by <see cref="Process"/>.</summary>
public sealed class SystemProcessApi : IProcessApi
{
    public string? GetProcessName(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return null; } // none, or it has just exited
    }

    public void Kill(int pid)
    {
        using var p = Process.GetProcessById(pid);
        p.Kill(entireProcessTree: false);
    }
}
