namespace Alneto.Core;

/// <summary>
/// Wires every protection owner to the shared <see cref="ChangeJournal"/>.
/// </summary>
public static class ProtectionWiring
{
    /// <summary>
    /// Creates the ransomware shield, firewall manager, scan scheduler and autostart
    /// owners against <paramref name="journal"/>; the owners themselves are not retained.
    /// </summary>
    public static void RegisterAll(ChangeJournal journal, IShellRunner shell, AuditLog audit, IRegistryWriter registry)
    {
        _ = new RansomwareShield(shell, audit, journal);
        _ = new FirewallManager(shell, audit, journal);
        _ = new ScanScheduler(shell, audit, journal);
        _ = new AutoStart(registry, audit, journal);
    }
}
