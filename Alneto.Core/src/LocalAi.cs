/*
 * Holds the constant text and settings for the local AI assistant. AlnetoGuide supplies the
 * built-in reference text and the source label to quote with it. LocalAiDefaults gives the chat
 * and embedding model names, the local server base address, the download page and step-by-step
 * install instructions. Both classes are static and hold only const members, so their values are
 * copied into the code that uses them at compile time.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alneto.Core;

/// <summary>Built-in guide text the local AI assistant answers from.</summary>
public static class AlnetoGuide
{
    // The text the assistant answers from and the label it quotes.
    public const string Source = "alneto-guide (built in)";

    /// <summary>
    /// One constant built from joined literals. Each \n ends a line, and a \n followed by two
    /// spaces continues the same bullet on the next line. The audit action names listed here are
    /// the strings passed to the audit log; for example WifiChecker.Check writes wifi.check. If an
    /// action is renamed, this text goes on describing the old name until it is edited to match.
    /// </summary>
    public const string Text =
        "ALNETO guide: how ALNETO Security works and what its audit log entries mean.\n\n" +
        "There is no separate ALNETO support desk to send people to: this assistant, the audit log and the reports are where answers come from.\n\n" +
        "The audit log (audit.jsonl in the ALNETO data folder) has one line per thing ALNETO did: time, action, outcome and details. Each line is\n" +
        "chained to the one before it with a hash, so entries cannot be quietly edited. Repeated entries usually mean ALNETO was opened or a\n" +
        "check was run several times, not that something is wrong. To judge \"too often\", look at the times between entries.\n\n" +
        "Run as Administrator (audit action elevation.prompt):\n" +
        "- ALNETO writes one elevation.prompt entry every time the dashboard opens.\n" +
        "- When ALNETO opens without administrator rights it asks \"Restart ALNETO as Administrator now?\". The default button is No.\n" +
        "- RelaunchStarted: the user said Yes and Windows approved its own prompt (UAC), so ALNETO started an Administrator copy of itself and\n  the first copy closed.\n" +
        "- AlreadyElevated: this copy already has administrator rights, so nothing was asked. Right after a Yes, the Administrator copy\n  writes AlreadyElevated about one second after RelaunchStarted (newer versions add relaunchedCopy=true). A RelaunchStarted followed\n  a second later by AlreadyElevated is one opening where the user chose Yes. It is normal and is not a loop.\n" +
        "- ContinuingWithoutAdmin: the user said No, or ALNETO started quietly at sign-in (startedFrom=sign-in (tray)), which never asks.\n" +
        "- ElevationNotGranted: the user said Yes but Windows' prompt was declined or failed, or Windows restarted ALNETO without admin rights.\n  ALNETO keeps running with fewer details.\n" +
        "- The Administrator copy never asks again and never restarts itself again, so one Yes cannot cause a chain of restarts. A real\n  loop would look like many RelaunchStarted entries seconds apart with no user involved; entries minutes or hours apart are\n  separate openings.\n" +
        "- Older versions: a RelaunchStarted with no AlreadyElevated after it means the Administrator copy wrote to a different data folder\n  (fixed by passing --home to the copy).\n" +
        "- To stop being asked, open ALNETO with right-click > Run as administrator, or keep saying No: ALNETO works without it, but some\n  settings (such as tamper protection) and some program locations show as unknown.\n\n" +
        "Start at sign-in and the tray (audit action autostart): ALNETO can add itself to the current user's Run list with --tray. Then it\n" +
        "starts minimised in the system tray at sign-in, without the Administrator question. Turning it off removes the Run entry.\n\n" +
        "Other common audit actions:\n" +
        "- assessment.run, posture.check, startup.scan, network.snapshot: the security check and risk score. report.write: a report was saved.\n" +
        "- defender.scan, defender.threats: Microsoft Defender scans and the threats it found. yara.scan, virustotal.lookup: extra file checks.\n" +
        "- quarantine, restore: a file was moved into ALNETO quarantine, or put back. Quarantine never deletes.\n" +
        "- remediation.apply, remediation.undo: a fix was applied or undone; the Changes list can undo it.\n" +
        "- process.terminate: the user confirmed ending a process. behavior.alert: suspicious behaviour was noticed.\n" +
        "- shield.mode, shield.folder, shield.allow: folder shield (ransomware protection) settings and allowed programs.\n" +
        "- firewall.profile, firewall.block: Windows Firewall profiles and block rules made by ALNETO.\n" +
        "- usb.scan, usb.autoscan: USB drive scans. wifi.check, wifi.autovpn: Wi-Fi safety check and auto-VPN on unsafe Wi-Fi.\n" +
        "- vpn.connect, vpn.disconnect, vpn.import, vpn.killswitch: the WireGuard VPN.\n" +
        "- web.*: web protection (hosts-file block lists, URL checks, download scanning, trackers); web.undo removes a ALNETO hosts section.\n" +
        "- leak.password, leak.email: breach checks. Passwords are checked by a short hash prefix and never sent in full.\n" +
        "- schedule.set: scheduled scans. apps.check, update.check, update.download: app and ALNETO updates.\n" +
        "- gate.denied: a feature needs a license. license.install: a license was added.\n" +
        "- ai.*: the local AI assistant (questions asked, index updates). ui.crash, ui.error: an error in the dashboard; the message says what failed\n  and nothing was changed by it.\n\n" +
        "ALNETO never changes anything without asking: every change needs the user's confirmation, and most can be undone from the Changes list.";
}

/// <summary>Official, well-known defaults for the local AI.</summary>
public static class LocalAiDefaults
{
    /// <summary>
    /// InstallHelp spells out both model names as literal text instead of using ChatModel and
    /// EmbedModel. Changing either constant leaves the pull commands there naming the old models,
    /// so edit them together.
    /// </summary>
    public const string ChatModel = "llama3.2";
    public const string EmbedModel = "nomic-embed-text";
    /// <summary>
    /// Points at the loopback interface on a fixed port, so it reaches a server on this same
    /// machine.
    /// </summary>
    public const string BaseUrl = "http://127.0.0.1:11434";
    /// <summary>
    /// Step 1 of InstallHelp writes this same page out again as literal text, so a change here must
    /// be copied there too.
    /// </summary>
    public const string DownloadPage = "https://ollama.com/download/windows";

    /// <summary>
    /// Three numbered steps separated by \n. The commands to type are indented so they stand apart
    /// from the prose.
    /// </summary>
    public const string InstallHelp =
        "ALNETO's local AI uses Ollama, a free program that runs AI models on this computer (nothing is sent to the internet).\n" +
        "1. Install it:  winget install --id Ollama.Ollama   (or download it from https://ollama.com/download/windows)\n" +
        "2. Get the models (about 2.3 GB in total, one time):\n" +
        "     ollama pull llama3.2\n" +
        "     ollama pull nomic-embed-text\n" +
        "3. Ollama starts by itself after installing. If it is not running, open Ollama from the Start menu.";
}
