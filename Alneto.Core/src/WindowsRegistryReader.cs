/*
 * Reads value names and subkey names from HKLM or HKCU for the scanner through IRegistryReader and
 * never writes. A key that is missing or denied yields an empty dictionary or list rather than an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;

namespace Alneto.Core;

/// <summary>Read-only access to HKLM and HKCU; keys that cannot be opened read as empty.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRegistryReader : IRegistryReader
{
    private static RegistryKey? Open(string hive, string subKey)
    {
        var root = hive switch
        {
            "HKLM" => Registry.LocalMachine,
            "HKCU" => Registry.CurrentUser,
            _ => throw new ArgumentException("Unsupported hive " + hive),
        };
        // Open returns null on a security or access error as well as on a missing key, so callers
        // handle all three the same way.
        try { return root.OpenSubKey(subKey, false); }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException) { return null; }
    }

    public IReadOnlyDictionary<string, string> GetValues(string hive, string subKey)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var key = Open(hive, subKey);
        if (key is null) return values;
        foreach (var name in key.GetValueNames())
            values[name] = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString() ?? "";
        return values;
    }

    public IReadOnlyList<string> GetSubKeyNames(string hive, string subKey)
    {
        using var key = Open(hive, subKey);
        return key?.GetSubKeyNames() ?? Array.Empty<string>();
    }
}
