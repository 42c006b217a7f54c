namespace Alneto.Core;

/// <summary>Result of running an external command.</summary>
public sealed record CommandResult(int ExitCode, string StdOut, string StdErr)
{
    public bool Success => ExitCode == 0;
}

/// <summary>Default confirmer: denies everything.</summary>
public sealed class DenyAllConfirmer : IConfirmer
{
    public bool Confirm(string prompt) => false;
}
