/*
 * Declares the interfaces the core uses to reach outside services: AI completion, chat and
 * embedding, user confirmation, process lookup and killing, registry reads and writes, drive
 * listing, latency probes, PowerShell runs, WireGuard executable lookup, and undo handlers for
 * journal records. Within these files, WifiChecker runs its query through IShellRunner, and
 * PreApprovedConfirmer implements IConfirmer.
 */
namespace Alneto.Core;

// ---------------- AI ----------------

public interface IAiProvider
{
    string Name { get; }
    Task<string> CompleteAsync(string system, string user, CancellationToken ct = default);
}

/// <summary>Extra surface for the local provider (chat threads).</summary>
public interface ILocalAiProvider : IAiProvider
{
    /// <summary>
    /// Takes the whole conversation as ordered role and content pairs, where CompleteAsync takes
    /// only one system string and one user string.
    /// </summary>
    Task<string> ChatAsync(IReadOnlyList<(string Role, string Content)> messages, CancellationToken ct = default);
}

public interface IEmbedder
{
    string Name { get; }
    Task<float[][]> EmbedAsync(IReadOnlyList<string> texts, bool isQuery, CancellationToken ct = default);
}

public interface IFindingExplainer
{
    string Explain(ThreatInfo threat);
}

// ---------------- Confirmation ----------------

public interface IConfirmer
{
    /// <summary>
    /// Returning true lets the change go ahead; PreApprovedConfirmer returns true for every prompt
    /// and keeps each prompt in its Answered list.
    /// </summary>
    bool Confirm(string prompt);
}

// ---------------- Shield ----------------

public interface IProcessApi
{
    /// <summary>
    /// Nullable, so a caller must handle a pid for which no name comes back.
    /// </summary>
    string? GetProcessName(int pid);
    void Kill(int pid);
}

// ---------------- Launch control ----------------

public interface IRegistryReader
{
    /// <summary>Values under a key, by name.</summary>
    IReadOnlyDictionary<string, string> GetValues(string hive, string subKey);
    IReadOnlyList<string> GetSubKeyNames(string hive, string subKey);
}

public interface IRegistryWriter
{
    RegistryValueSnapshot TryGetValue(string hive, string subKey, string name);
    void SetValue(string hive, string subKey, string name, string data, string kind);
    void DeleteValue(string hive, string subKey, string name);
}

// ---------------- USB ----------------

public interface IDriveLister
{
    IReadOnlyList<RemovableDrive> List();
}

// ---------------- Web ----------------

public interface ILatencyProbe
{
    /// <summary>
    /// Null means there is no reading, which a caller must not treat as zero milliseconds.
    /// </summary>
    long? PingMs(string host);
}

// ---------------- Shell ----------------

/// <summary>Runs a PowerShell script and returns its result.</summary>
public interface IShellRunner
{
    CommandResult RunPowerShell(string script);
}

// ---------------- WireGuard ----------------

public interface IWireGuardLocator
{
    /// <summary>
    /// Either path can be null, so each one is checked on its own before use.
    /// </summary>
    string? WireGuardExe { get; }
    string? WgExe { get; }
}

// ---------------- Undo ----------------

public interface IUndoHandler
{
    string Feature { get; }
    /// <summary>
    /// The confirmer is nullable, so an implementation has to cope with getting none.
    /// </summary>
    void Undo(JournalRecord record, IConfirmer? confirmer);
}
