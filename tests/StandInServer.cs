using System.Diagnostics;

namespace Alneto.Tests;

/// <summary>
/// Starts a stand-in server from stubs/ (python3 SCRIPT --port 0 ...) on a free 127.0.0.1 port and stops it
/// when disposed. <see cref="Url"/> is the address it printed; <see cref="Log"/> collects its request log.
/// </summary>
public class StandInServer : IDisposable
{
    private readonly Process _process;
    private readonly string _certs = Path.Combine(Path.GetTempPath(), "alneto-certs-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _log = [];

    public string Url { get; }
    public string CertFile => Path.Combine(_certs, "ca.pem");
    public string[] Log { get { lock (_log) return _log.ToArray(); } }

    protected StandInServer(string script, bool https, params string[] args)
    {
        var psi = new ProcessStartInfo("python3", [Path.Combine(Cli.Stubs, script), "--port", "0", .. https ? new[] { "--certs", _certs } : [], .. args])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        _process = Process.Start(psi)!;
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
        _process.BeginErrorReadLine();
        var first = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(script + " did not start");
        Url = first["listening ".Length..];
    }

    /// <summary>An address where nothing listens.</summary>
    public static string Closed()
    {
        var socket = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        socket.Start();
        var port = ((System.Net.IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return "http://127.0.0.1:" + port;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        if (Directory.Exists(_certs)) Directory.Delete(_certs, true);
        GC.SuppressFinalize(this);
    }
}

/// <summary>stubs/https_server.py: files, and HTTPS_PROXY for pwnedpasswords, HIBP and VirusTotal.</summary>
public sealed class HttpsStandIn : StandInServer
{
    public HttpsStandIn() : base("https_server.py", true) { }

    /// <summary>Serves the files of <paramref name="files"/>.</summary>
    internal HttpsStandIn(string files) : base("https_server.py", true, "--files", files) { }

    /// <summary>Points alneto at this server as its proxy, trusting its certificate.</summary>
    public void Use(Cli pc)
    {
        pc.Env["HTTPS_PROXY"] = Url.Replace("https://", "http://");
        pc.Env["SSL_CERT_FILE"] = CertFile;
    }
}

/// <summary>stubs/ollama_server.py: the local AI.</summary>
public sealed class OllamaStandIn() : StandInServer("ollama_server.py", false);
