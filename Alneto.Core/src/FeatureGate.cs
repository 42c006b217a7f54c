using System;
using System.Collections.Generic;
using System.Linq;

namespace Alneto.Core;

public sealed record GateResult(bool Allowed, string Message, string? Warning = null);

public sealed record FeatureStatus(
    string Id, string Name, string Description, bool RequiresLicense, bool Available, string Note);

/// <summary>Thrown by <see cref="FeatureGate.Require"/> when a feature is not allowed.</summary>
public sealed class FeatureLockedException : Exception
{
    public string FeatureId { get; }
    public FeatureLockedException(string featureId, string message) : base(message) => FeatureId = featureId;
}

/// <summary>
/// Decides whether a Pro feature is allowed. Callers use <see cref="Check"/> or <see cref="Require"/> before doing
/// Pro work.
///
/// Enforcement (<see cref="Enforced"/>) is chosen by the caller. When it is off, the gate reports "developer mode"
/// and allows everything.
///
/// Free features (<see cref="FeatureInfo.RequiresLicense"/> = false) NEVER go through license logic here - not even
/// the clock check - so they work with no license, an expired one, or a wrong clock.
/// </summary>
public sealed class FeatureGate
{
    private const string FreeNote = "Always free; never locked, whatever the license state.";

    private readonly LicenseService _license;
    private readonly AuditLog _audit;

    public FeatureGate(LicenseService license, AuditLog audit, bool enforce)
    {
        _license = license;
        _audit = audit;
        Enforced = enforce;
    }

    /// <summary>True when Pro features are actually gated.</summary>
    public bool Enforced { get; }

    public string ModeText => Enforced
        ? "Pro features require a license."
        : "Developer mode: license gating is OFF (Release builds enforce it).";

    /// <summary>Is this feature allowed right now? Denials are written to the audit log ("gate.denied").</summary>
    public GateResult Check(string featureId)
    {
        var (result, licenseState) = Decide(featureId);
        if (!result.Allowed)
        {
            _audit.Write("gate.denied", featureId,
                new Dictionary<string, string> { ["licenseState"] = licenseState });
        }
        return result;
    }

    /// <summary>Throws <see cref="FeatureLockedException"/> when the feature is not allowed right now.</summary>
    public void Require(string featureId)
    {
        var result = Check(featureId);
        if (!result.Allowed)
        {
            throw new FeatureLockedException(featureId, result.Message);
        }
    }

    /// <summary>Evaluates the license and returns its status.</summary>
    public LicenseStatus Status() => _license.Evaluate();

    /// <summary>Installs a license file and returns the resulting status.</summary>
    public LicenseStatus InstallLicense(string path) => _license.Install(path);

    /// <summary>Every feature with its current availability.</summary>
    public IReadOnlyList<FeatureStatus> Describe() =>
        FeatureCatalog.All.Select(f =>
        {
            var r = Decide(f.Id).Result;
            return new FeatureStatus(f.Id, f.Name, f.Description, f.RequiresLicense, r.Allowed,
                f.RequiresLicense ? r.Message : FreeNote);
        }).ToList();

    /// <summary>
    /// The decision, as (friendly result, license state used). Free features short-circuit so nothing license-shaped
    /// can ever block them.
    /// </summary>
    private (GateResult Result, string LicenseState) Decide(string featureId)
    {
        var info = FeatureCatalog.Find(featureId)
                   ?? throw new ArgumentException(
                       $"Unknown feature '{featureId}'. Add it to {nameof(FeatureCatalog)}.", nameof(featureId));

        if (!info.RequiresLicense)
        {
            return (new GateResult(true, FreeNote), "free");
        }

        if (!Enforced)
        {
            return (new GateResult(true, ModeText), "developer-mode");
        }

        var status = _license.Evaluate();
        var clockNote = status.ClockMovedBack
            ? "The system clock appears to have moved backwards; license dates are checked against the latest time ALNETO has seen."
            : null;

        switch (status.State)
        {
            case LicenseState.NoLicense:
                return (new GateResult(false,
                    $"'{info.Name}' is a Pro feature. Install a license with 'alneto license install <file>' or " +
                    $"on the License tab. Scanning, quarantine, fixes, undo, the audit log and updates stay free."), "none");

            case LicenseState.Invalid:
                return (new GateResult(false,
                    $"{status.Message} '{info.Name}' stays locked until a valid license is installed. " +
                    $"Scanning, quarantine, fixes, undo, the audit log and updates stay free."), "invalid");

            case LicenseState.Expired:
                return (new GateResult(false,
                    $"{status.Message} '{info.Name}' is locked until you renew. " +
                    $"Everything that protects your computer or recovers your files stays free."), "expired");
            default:
                var payload = status.License!;
                var feature = info.Id;
                if (!payload.Features.Any(x => x == "*" || x.Equals(feature, StringComparison.OrdinalIgnoreCase)))
                {
                    return (new GateResult(false,
                        $"Your plan ({payload.Plan}) does not include '{info.Name}'. " +
                        $"Scanning, quarantine, fixes, undo, the audit log and updates stay free."), "plan-lacks-feature");
                }

                var clockWarning = status.State == LicenseState.ExpiredInGrace ? status.Message : null;
                if (clockNote is not null)
                {
                    clockWarning = clockWarning is null ? clockNote : clockWarning + " " + clockNote;
                }
                return (new GateResult(true, $"Included in your {payload.Plan} license.", clockWarning), $"{status.State}");
        }
    }
}
