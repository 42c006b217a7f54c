/*
 * Turns the JSON printed by the setting-reader script into three setting states, always in the
 * order SmartScreen, network protection, PUA protection. It also supplies the names, descriptions,
 * side effects and display text that the change prompts use. ParseSettings only pulls out raw
 * values; SmartScreenState and DefenderState then decide on, off or unknown, and whether a policy
 * manages the setting.
 */
using System.Globalization;
using System.Text.Json;

namespace Alneto.Core;

/// <summary>Read-only state views for the three protections: parsing what the setting reader
/// returns and describing it in plain English. Nothing here changes anything on the device, and
/// <see cref="ParseSettings"/> degrades to Unknown instead of guessing.</summary>
public sealed partial class WebProtection
{
    /// <summary>Parses the one-line JSON the setting reader returns. A value that cannot be
    /// interpreted is reported as unknown rather than guessed — a guessed value is worse than
    /// none.</summary>
    public static IReadOnlyList<WebSettingState> ParseSettings(string? json)
    {
        // Defender values are kept as invariant-culture strings, so a JSON 1 becomes "1". That
        // string compares directly with OnValue's "1" and parses back in SetScript.
        string? np = null, pua = null, ss = null;
        int? policy = null;
        // anyRead only gates SmartScreen. Each Defender state turns unknown by itself when its
        // value stays null.
        var anyRead = false;
        try
        {
            if (!string.IsNullOrWhiteSpace(json))
            {
                using var doc = JsonDocument.Parse(json);
                var e = doc.RootElement;
                // Int gives null for a missing property, a JSON null (what the script leaves when
                // Get-MpPreference fails), a string, or a number outside Int32 range.
                int? Int(string name) =>
                    e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number &&
                    v.TryGetInt32(out var n) ? n : null;
                // A top-level array or scalar leaves anyRead false, exactly like empty input.
                if (e.ValueKind == JsonValueKind.Object)
                {
                    anyRead = true;
                    np = Int("NP")?.ToString(CultureInfo.InvariantCulture);
                    pua = Int("PUA")?.ToString(CultureInfo.InvariantCulture);
                    if (e.TryGetProperty("SS", out var sv) && sv.ValueKind == JsonValueKind.String)
                        ss = sv.GetString();
                    policy = Int("SSPolicy");
                }
            }
        }
        catch (JsonException)
        {
            // Parse throws before any value is assigned, so malformed JSON leaves all three values
            // null and all three states unknown.
            anyRead = false;
        }

        return new[]
        {
            SmartScreenState(anyRead, ss, policy),
            DefenderState(WebSettingId.NetworkProtection, np),
            DefenderState(WebSettingId.PuaProtection, pua)
        };
    }

    public static string NameOf(WebSettingId id) => id switch
    {
        WebSettingId.SmartScreen => "SmartScreen for apps and files",
        WebSettingId.NetworkProtection => "Network protection (Defender)",
        _ => "Block potentially unwanted apps (Defender)"
    };

    private static string DescriptionOf(WebSettingId id) => id switch
    {
        WebSettingId.SmartScreen =>
            "Windows warns you before you open downloaded files and apps that are unrecognised or known to be dangerous.",
        WebSettingId.NetworkProtection =>
            "Stops every browser and app from connecting to dangerous websites, using Microsoft's reputation data.",
        _ =>
            "Stops adware, bundled installers and other unwanted software that often comes along with downloads."
    };

    private static string SideEffectOf(WebSettingId id) => id switch
    {
        WebSettingId.SmartScreen =>
            "You may see a warning before running new or rare programs; you can still choose to run them.",
        WebSettingId.NetworkProtection =>
            "Very occasionally a legitimate site can be blocked. Real-time protection must be on for this to work.",
        _ => "Some free programs that bundle extra software may be blocked from installing."
    };

    /// <summary>
    /// EnableSetting compares the read-back Raw with this exact string. "1" is index 1 in
    /// DefenderModes, "Enabled".
    /// </summary>
    private static string OnValue(WebSettingId id) =>
        id == WebSettingId.SmartScreen ? "Warn" : "1";

    /// <summary>The plain-English reading of a raw value.</summary>
    public static string DisplayOf(WebSettingId id, string? raw) => id == WebSettingId.SmartScreen
        ? raw switch
        {
            "Off" => "OFF",
            "Warn" => "On (warns)",
            "Prompt" => "On (asks first)",
            "RequireAdmin" => "On (needs an administrator to override)",
            null => "On (Windows default)",
            _ => "Unknown value '" + raw + "'"
        }
        : raw switch
        {
            "0" => "OFF",
            "1" => "On (blocking)",
            "2" => "Audit only (records, does not block)",
            null => "Unknown (may need Administrator)",
            _ => "Unknown value '" + raw + "'"
        };

    private static WebSettingState SmartScreenState(bool ran, string? raw, int? policy)
    {
        // With no readable output, Raw and IsOn are null. An absent value here is not taken as the
        // Windows default.
        if (!ran)
            return new WebSettingState(WebSettingId.SmartScreen, NameOf(WebSettingId.SmartScreen),
                DescriptionOf(WebSettingId.SmartScreen), null, null, "Unknown (could not be read)", false);

        // A policy value wins over the Explorer switch: any nonzero value counts as on and 0 as
        // off. The managed flag makes EnableSetting refuse, while Raw still carries the Explorer
        // value.
        if (policy is { } p)
            return new WebSettingState(WebSettingId.SmartScreen, NameOf(WebSettingId.SmartScreen),
                DescriptionOf(WebSettingId.SmartScreen), raw, p != 0,
                p != 0 ? "On (set by your organisation's policy)" : "OFF (set by your organisation's policy)", true);

        // Unset: Windows applies its own default, shown as what it is rather than as OFF.
        bool? on = raw switch
        {
            "Off" => false,
            "Warn" or "Prompt" or "RequireAdmin" or null => true,
            _ => null
        };
        return new WebSettingState(WebSettingId.SmartScreen, NameOf(WebSettingId.SmartScreen),
            DescriptionOf(WebSettingId.SmartScreen), raw, on, DisplayOf(WebSettingId.SmartScreen, raw), false);
    }

    private static WebSettingState DefenderState(WebSettingId id, string? raw)
    {
        // Mode 2 (audit) counts as off, so EnableSetting offers to move it to 1. Null or any other
        // value is unknown, and IsOn stays null.
        bool? on = raw switch
        {
            "1" => true,
            "0" or "2" => false,
            _ => null
        };
        return new WebSettingState(id, NameOf(id), DescriptionOf(id), raw, on, DisplayOf(id, raw), false);
    }
}
