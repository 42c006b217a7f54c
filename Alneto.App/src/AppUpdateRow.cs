namespace Alneto.App;

/// <summary>One app on the Apps page with a newer version waiting.</summary>
public sealed record AppUpdateRow(string Name, string Installed, string Available, string Sensitive, string Id, string Command);
