/*
 * Enumerations shared across the core for scan, download and USB results, risk and severity
 * levels, shield modes, remediation and license states, web and VPN settings, and check outcomes.
 */
namespace Alneto.Core;

public enum ScanKind { Quick, Full, Custom, Offline }
public enum DownloadVerdict { Clean, Flagged, Removed, Failed, Skipped }
/// <summary>
/// Members number from 0 in listed order, so Low is 0 here and in Severity, and numeric comparisons
/// follow that order.
/// </summary>
public enum RiskBand { Low, Moderate, High, Critical }
public enum Severity { Low, Medium, High }

public enum ShieldMode { Off, On, Audit, BlockDiskOnly, AuditDiskOnly }

public enum RemediationKind { RunValue, StartupFile, ScheduledTask, IfeoDebugger }
public enum ChangeStatus { Pending, Applied, Undone, Failed }

public enum LicenseState { NoLicense, Valid, ExpiredInGrace, Expired, Invalid }

public enum UsbVerdict { Clean, Threats, Failed }

public enum WebSettingId { SmartScreen, NetworkProtection, PuaProtection }
public enum WebChangeKind { Setting, Blocklist }
public enum BlockListKind { Malware, Ads }

public enum UrlRisk { Info, Caution, Danger }

public enum VpnState { NotInstalled, NoTunnel, Disconnected, Connecting, Connected, Error }

public enum CheckOutcome { Pass, Fail, Skipped }
