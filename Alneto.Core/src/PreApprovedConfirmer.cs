namespace Alneto.Core;

/// <summary>
/// Confirmer that approves every prompt, for work the user already approved
/// in the dashboard. <see cref="Reason"/> says why; every prompt answered is
/// recorded.
/// </summary>
public sealed class PreApprovedConfirmer(string reason) : IConfirmer
{
    public string Reason { get; } = reason;
    public List<string> Answered { get; } = [];

    public bool Confirm(string prompt)
    {
        Answered.Add(prompt);
        return true;
    }
}
