// Stand-in for the Windows registry (not part of the product): IRegistryReader and IRegistryWriter over the
// "registry" object of the stand-in PC's machine.json in the current folder. Keys are "HIVE\sub\key" (any case);
// a value is its data as a string (REG_SZ), or {"kind": "...", "data": "..."} for another kind.
using System.Text.Json;
using System.Text.Json.Nodes;
using Alneto.Core;

internal sealed class StandInRegistry : IRegistryReader, IRegistryWriter
{
    private readonly string _file = Path.Combine(Environment.CurrentDirectory, "machine.json");

    /// <summary>
    /// Unlike the Windows registry, every call here parses machine.json again and every write
    /// rewrites the whole file. A missing file reads as an empty registry, and the first write
    /// creates it.
    /// </summary>
    private JsonObject LoadMachine() =>
        File.Exists(_file) ? JsonNode.Parse(File.ReadAllText(_file))!.AsObject() : new JsonObject();

    private static JsonObject Keys(JsonObject machine) =>
        machine["registry"] as JsonObject ?? (JsonObject)(machine["registry"] = new JsonObject());

    private static JsonObject? Key(JsonObject machine, string hive, string subKey) =>
        Keys(machine).FirstOrDefault(k => k.Key.Equals(hive + "\\" + subKey, StringComparison.OrdinalIgnoreCase)).Value as JsonObject;

    private static (string Data, string Kind) Read(JsonNode? value) => value is JsonObject o
        ? ((string?)o["data"] ?? "", (string?)o["kind"] ?? "String")
        : (value?.ToString() ?? "", "String");

    public IReadOnlyDictionary<string, string> GetValues(string hive, string subKey)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in Key(LoadMachine(), hive, subKey) ?? new JsonObject())
            values[name] = Read(value).Data;
        return values;
    }

    public IReadOnlyList<string> GetSubKeyNames(string hive, string subKey)
    {
        var prefix = hive + "\\" + subKey + "\\";
        return Keys(LoadMachine()).Select(k => k.Key)
            .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(k => k[prefix.Length..].Split('\\')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public RegistryValueSnapshot? TryGetValue(string hive, string subKey, string name)
    {
        var value = Key(LoadMachine(), hive, subKey)?.FirstOrDefault(v => v.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (value?.Key is null) return null;
        var (data, kind) = Read(value.Value.Value);
        return new RegistryValueSnapshot(data, kind);
    }

    public void SetValue(string hive, string subKey, string name, string data, string kind)
    {
        var machine = LoadMachine();
        var key = Key(machine, hive, subKey);
        if (key is null) Keys(machine)[hive + "\\" + subKey] = key = new JsonObject();
        var existing = key.FirstOrDefault(v => v.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Key;
        if (existing != null) key.Remove(existing);
        key[name] = kind == "String" ? JsonValue.Create(data) : new JsonObject { ["kind"] = kind, ["data"] = data };
        Save(machine);
    }

    public void DeleteValue(string hive, string subKey, string name)
    {
        var machine = LoadMachine();
        var key = Key(machine, hive, subKey);
        var existing = key?.FirstOrDefault(v => v.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Key;
        if (existing == null) return;
        key!.Remove(existing);
        Save(machine);
    }

    private void Save(JsonObject machine) =>
        File.WriteAllText(_file, machine.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
}
