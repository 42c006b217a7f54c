// Stand-in for Windows' removable drives (not part of the product): IDriveLister over the "usbDrives" list of the
// stand-in PC's machine.json in the current folder. Each drive's files are the folder named like its root ("E:\")
// in the PC folder; a drive whose folder is missing is not ready (not inserted), as DriveInfo.IsReady would say.
using System.Text.Json.Nodes;
using Alneto.Core;

internal sealed class StandInDriveLister : IDriveLister
{
    private readonly string _file = Path.Combine(Environment.CurrentDirectory, "machine.json");

    public IReadOnlyList<RemovableDrive> List()
    {
        var machine = File.Exists(_file) ? JsonNode.Parse(File.ReadAllText(_file))!.AsObject() : new JsonObject();
        return (machine["usbDrives"] as JsonArray ?? [])
            .Select(d => new RemovableDrive((string)d!["Root"]!, (string?)d["Label"] ?? "", (long?)d["SizeBytes"] ?? 0))
            .Where(d => Directory.Exists(Path.Combine(Environment.CurrentDirectory, d.Root)))
            .ToList();
    }
}
