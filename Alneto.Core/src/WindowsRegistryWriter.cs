/*
 * Reads, writes and deletes string registry values under HKLM or HKCU. TryGetValue records a
 * value's data and kind name so a later SetValue can write it back unchanged.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Alneto.Core;

/// <summary>
/// The real IRegistryWriter, backed by Microsoft.Win32.Registry. Missing key/value → null / no-op.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRegistryWriter : IRegistryWriter
{
    /// <summary>
    /// Any other hive throws ArgumentException, so Root never actually returns null.
    /// </summary>
    static RegistryKey? Root(string hive) => hive switch {
        "HKLM" => Registry.LocalMachine,
        "HKCU" => Registry.CurrentUser,
        _ => throw new ArgumentException("Unsupported hive " + hive),
    };

    public RegistryValueSnapshot? TryGetValue(string hive, string subKey, string name)
    {
        using var k = Root(hive)?.OpenSubKey(subKey, writable: false);
        // Value names match case-insensitively; a missing key or value gives null.
        if (k is null || !k.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase)) return null;
        var kind = k.GetValueKind(name);
        // Only String and ExpandString values are snapshotted; other kinds throw rather than risk
        // a lossy restore.
        if (kind is not (RegistryValueKind.String or RegistryValueKind.ExpandString))
            throw new NotSupportedException($"This entry's value type ({kind}) is not one ALNETO can back up and restore safely.");
        // Read the value without expanding %VARS%, so it can be kept and restored verbatim.
        object? raw = k.GetValue(name, "", RegistryValueOptions.DoNotExpandEnvironmentNames);
        // The kind is stored as its enum name, e.g. "ExpandString", which SetValue parses back.
        return new RegistryValueSnapshot(raw?.ToString() ?? "", kind.ToString());
    }

    public void SetValue(string hive, string subKey, string name, string data, string kind)
    {
        // Creates the sub key if it is missing, so a restore still succeeds.
        using var k = Root(hive)!.OpenSubKey(subKey, writable: true) ?? Root(hive)!.CreateSubKey(subKey, writable: true)!;
        k.SetValue(name, data, Enum.Parse<RegistryValueKind>(kind));
    }

    public void DeleteValue(string hive, string subKey, string name)
    {
        using var k = Root(hive)!.OpenSubKey(subKey, writable: true);
        // A missing key or value is a no-op.
        k?.DeleteValue(name, throwOnMissingValue: false);
    }
}
