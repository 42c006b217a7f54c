namespace Alneto.Core;

public enum WifiRisk
{
    Safe,     // WPA2/WPA3 with a modern cipher
    Caution,  // WPA-1 or TKIP
    Danger,   // open, WEP, or no protection
    Unknown   // could not be read or not recognised (cable, disabled adapter, ...)
}

/// <summary>
/// What Wi-Fi protection the network uses, in terms a person who does not run a
/// network can act on. <paramref name="Signal"/> is the signal strength as
/// Windows reports it (null when it is not reported).
/// </summary>
public sealed record WifiStatus(
    bool Connected, string? Ssid,
    string Authentication, string Cipher, string? Signal,
    string NetworkCategory,
    WifiRisk Risk, IReadOnlyList<string> Reasons)
{
    public bool Unsafe => Connected && Risk is WifiRisk.Danger or WifiRisk.Caution;
}
