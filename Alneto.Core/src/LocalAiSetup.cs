namespace Alneto.Core;

/// <summary>Where the local AI runs and which models it uses.</summary>
public sealed record LocalAiSettings(string BaseUrl, string ChatModel, string EmbedModel);

/// <summary>Whether Ollama answered (<paramref name="Running"/>) and has both models (<paramref name="Ready"/>),
/// with setup help in <paramref name="Message"/> when it is not ready.</summary>
public sealed record LocalAiStatus(bool Running, bool Ready, string ChatModel, string Message);

/// <summary>Checks that the local AI is installed, running and has the models it needs.</summary>
public static class LocalAiSetup
{
    public static async Task<LocalAiStatus> CheckAsync(OllamaClient client, string chatModel, string embedModel, CancellationToken ct)
    {
        IReadOnlyList<string> models;
        try
        {
            models = await client.ListModelsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is InvalidOperationException or System.Text.Json.JsonException
                                      || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return new LocalAiStatus(false, false, chatModel,
                $"The local AI (Ollama) is not running at {client.BaseUrl}.\n" + LocalAiDefaults.InstallHelp);
        }

        var missing = new[] { chatModel, embedModel }.Distinct().Where(m => !models.Any(n => Same(n, m))).ToList();
        return missing.Count == 0
            ? new LocalAiStatus(true, true, chatModel, $"Ollama is running with {chatModel} and {embedModel}.")
            : new LocalAiStatus(true, false, chatModel,
                "Ollama is running, but a model is missing. Get it with:\n" +
                string.Join("\n", missing.Select(m => "  ollama pull " + m)));
    }

    // Ollama lists "llama3.2:latest" for a model pulled as "llama3.2".
    private static bool Same(string listed, string wanted) =>
        listed.Equals(wanted, StringComparison.OrdinalIgnoreCase) ||
        (!wanted.Contains(':') && listed.Equals(wanted + ":latest", StringComparison.OrdinalIgnoreCase));
}
