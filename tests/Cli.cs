/*
 * Gives each integration test its own copy of stubs/pc in a temp folder, and runs the built alneto
 * against it as a child process. The constructor copies the tree. Machine and Edit read and
 * rewrite machine.json. Env is merged into the child's environment. Run and Answer both go through
 * Start, with --home pointing into the copy, and Dispose removes the copy.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Alneto.Tests;

/// <summary>A fresh copy of the stand-in PC (stubs/pc) in a temp folder, and the built alneto run there as a user runs it.</summary>
public sealed class Cli : IDisposable
{
    public static readonly string Repo = FindRepo();
    public static string Stubs => Path.Combine(Repo, "stubs");
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "alneto-pc-" + Guid.NewGuid().ToString("N"));
    public string Home => Path.Combine(Folder, "home");
    public string MachineFile => Path.Combine(Folder, "machine.json");
    /// <summary>Environment settings for alneto (keys, stand-in server addresses).</summary>
    public Dictionary<string, string> Env { get; } = new();

    public Cli()
    {
        // Directories are made first so the file copies have targets; Folder itself is created for
        // a tree without subfolders.
        foreach (var dir in Directory.GetDirectories(Path.Combine(Stubs, "pc"), "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(Path.Combine(Stubs, "pc"), Folder));
        Directory.CreateDirectory(Folder);
        foreach (var file in Directory.GetFiles(Path.Combine(Stubs, "pc"), "*", SearchOption.AllDirectories))
        {
            var target = file.Replace(Path.Combine(Stubs, "pc"), Folder);
            File.Copy(file, target);
            // Copying the Unix mode keeps the stub commands executable.
            File.SetUnixFileMode(target, File.GetUnixFileMode(file));
        }
    }

    private static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Alneto.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>The stand-in PC's state.</summary>
    public JsonObject Machine
    {
        get => JsonNode.Parse(File.ReadAllText(MachineFile))!.AsObject();
        set => File.WriteAllText(MachineFile, value.ToJsonString());
    }

    /// <summary>
    /// Machine parses a fresh object on each get, so changes must be written back through the
    /// setter, as here, or they are lost.
    /// </summary>
    public void Edit(Action<JsonObject> change)
    {
        var machine = Machine;
        change(machine);
        Machine = machine;
    }

    /// <summary>Runs alneto with input redirected (so every prompt is answered no).</summary>
    public (int Code, string Out, string Err) Run(params string[] args) => Start(null, args);

    /// <summary>Runs alneto on a terminal and types <paramref name="answers"/> at its prompts; output and errors come together.</summary>
    public (int Code, string Out, string Err) Answer(string answers, params string[] args) => Start(answers, args);

    private (int Code, string Out, string Err) Start(string? answers, string[] args)
    {
        var all = new[] { Path.Combine(AppContext.BaseDirectory, "alneto.dll"), "--home", Home }.Concat(args);
        var psi = answers == null
            ? new ProcessStartInfo("dotnet", all)
            : new ProcessStartInfo("script", ["-qec", "dotnet " + string.Join(" ", all.Select(a => "'" + a.Replace("'", "'\\''") + "'")), "/dev/null"]);
        psi.WorkingDirectory = Folder;
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        // Stubs come first on PATH so their commands shadow real ones; Env is applied afterwards,
        // so a test can even replace PATH.
        psi.Environment["PATH"] = string.Join(':', Stubs, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools"),
            Environment.GetEnvironmentVariable("PATH"));
        foreach (var (name, value) in Env) psi.Environment[name] = value;
        using var p = Process.Start(psi)!;
        // Both streams are read asynchronously before input is written, so a full pipe cannot
        // stall the child.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (answers != null) p.StandardInput.Write(answers);
        // Closing input gives the program end of file after any answers.
        p.StandardInput.Close();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException("alneto " + string.Join(" ", args)); }
        return (p.ExitCode, stdout.Result, stderr.Result);
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
