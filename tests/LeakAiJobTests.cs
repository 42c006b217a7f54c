/*
 * Runs alneto end to end through Cli for the leak, vt and ai commands. LeakVtJobTests shares one
 * HttpsStandIn fixture across its tests and attaches each copy with Use. AiJobTests shares an
 * OllamaStandIn and selects it, or the address from StandInServer.Closed(), through
 * ALNETO_OLLAMA_URL.
 */
namespace Alneto.Tests;

/// <summary>The leak checks and VirusTotal lookups, run through alneto with the HTTPS stand-in as its proxy.</summary>
public class LeakVtJobTests(HttpsStandIn web) : IClassFixture<HttpsStandIn>
{
    [Fact]
    public void LeakedPasswordIsReportedWithItsCount()
    {
        using var pc = new Cli();
        web.Use(pc);
        // The password is typed at the prompt rather than passed as an argument; a common one
        // reports its count and a unique one is not found.
        var leaked = pc.Answer("password\n", "leak", "password");
        Assert.Equal(0, leaked.Code);
        Assert.Contains("appeared 9,659,365 time(s)", leaked.Out);
        Assert.Contains("was not found", pc.Answer("x9!unique-Pw-7\n", "leak", "password").Out);
    }

    [Fact]
    public void EmailBreachesAfterYesNothingSentAfterNo()
    {
        using var pc = new Cli();
        web.Use(pc);
        var noKey = pc.Run("leak", "email", "alice@example.com");
        // Without HIBP_API_KEY the command exits 1 and names the variable in its error output.
        Assert.Equal(1, noKey.Code);
        Assert.Contains("HIBP_API_KEY", noKey.Err);

        pc.Env["HIBP_API_KEY"] = "test-key";
        int before = web.Log.Length;
        var no = pc.Answer("n\n", "leak", "email", "alice@example.com");
        Assert.Contains("Not sent.", no.Out);
        // Answering no must leave the server's request log unchanged, so nothing was sent.
        Assert.Equal(before, web.Log.Length);

        var yes = pc.Answer("y\n", "leak", "email", "alice@example.com");
        Assert.Equal(0, yes.Code);
        // Breaches are listed newest first with their data classes.
        Assert.Matches(@"3 known breach\(es\).*\n.*2019-05-24  Canva.*\n.*2013-10-04  Adobe.*\n.*2012-05-05  LinkedIn: Email addresses, Passwords", yes.Out);
    }

    [Fact]
    public void VirusTotalKnowsBadFilesAndAddresses()
    {
        using var pc = new Cli();
        web.Use(pc);
        pc.Env["VT_API_KEY"] = "test-key";
        // ScanJobTests.Eicar gives a known-bad file; notes.txt has no record at the service.
        File.WriteAllText(Path.Combine(pc.Folder, "eicar.com"), ScanJobTests.Eicar);
        File.WriteAllText(Path.Combine(pc.Folder, "notes.txt"), "nothing to see");

        Assert.Contains("62 of 70 engines flagged it. Suggested label: virus.eicar/test.", pc.Run("vt", "eicar.com").Out);
        Assert.Contains("never seen this file", pc.Run("vt", "notes.txt").Out);
        var url = pc.Run("vt", "http://malware.testing.google.test/testing/malware/");
        // A URL argument is looked up as an address, and the output links to its page on the
        // service.
        Assert.Contains("13 of 93 engines flagged it. This is a strong signal", url.Out);
        Assert.Contains("https://www.virustotal.com/gui/url/", url.Out);
    }
}

/// <summary>The AI explanation and the local assistant, with the Ollama stand-in.</summary>
public class AiJobTests(OllamaStandIn ollama) : IClassFixture<OllamaStandIn>
{
    [Fact]
    public void ExplainIsAProFeature()
    {
        using var pc = new Cli();
        pc.Env["ANTHROPIC_API_KEY"] = "test-key";
        // An API key alone does not unlock explanations: the licence gate refuses and the run
        // exits 1.
        var r = pc.Run("explain");
        Assert.Equal(1, r.Code);
        Assert.Contains("'AI explanations' is a Pro feature", r.Err);
    }

    [Fact]
    public void StatusTellsRunningFromStopped()
    {
        using var pc = new Cli();
        pc.Env["ALNETO_OLLAMA_URL"] = ollama.Url;
        Assert.Contains("Local AI: ready (llama3.2", pc.Run("ai", "status").Out);
        pc.Env["ALNETO_OLLAMA_URL"] = StandInServer.Closed();
        var stopped = pc.Run("ai", "status").Out;
        Assert.Contains("Local AI: not running", stopped);
        // The pull hint for the embedding model appears even when the server cannot be reached.
        Assert.Contains("ollama pull nomic-embed-text", stopped);
    }

    [Fact]
    public void AskAnswersFromTheBuiltInGuide()
    {
        using var pc = new Cli();
        pc.Env["ALNETO_OLLAMA_URL"] = ollama.Url;
        var r = pc.Run("ai", "ask", "what does a RelaunchStarted entry mean?");
        Assert.Equal(0, r.Code);
        Assert.Contains("RelaunchStarted: the user said Yes", r.Out);
        // The cited sources end with the built-in guide.
        Assert.Matches(@"Sources:\n(  \[\d\] .*\n)*  \[\d\] alneto-guide \(built in\)", r.Out);
    }

    [Fact]
    public void AskFindsKnowledgeAddedAfterTheFirstAsk()
    {
        using var pc = new Cli();
        pc.Env["ALNETO_OLLAMA_URL"] = ollama.Url;
        Assert.Equal(0, pc.Run("ai", "ask", "what is zebraquux?").Code);
        // Knowledge added between asks is picked up by the next ask and cited first.
        Directory.CreateDirectory(Path.Combine(pc.Home, "knowledge"));
        File.WriteAllText(Path.Combine(pc.Home, "knowledge", "notes.txt"), "zebraquux is the codename of the blue firewall profile.");
        var r = pc.Run("ai", "ask", "what is zebraquux?");
        Assert.Contains("zebraquux is the codename of the blue firewall profile.", r.Out);
        Assert.Contains("[1] knowledge/notes.txt", r.Out);
    }
}
