using Alneto.Core;

namespace Alneto.App;

/// <summary>
/// Assembles the local AI assistant for the app. It wires an
/// Ollama chat model, an Ollama embedder, and a KnowledgeBase into the
/// Assistant.
///
/// Nothing runs at construction: the model status is only checked when
/// CheckStatus is called.
/// </summary>
public sealed class LocalAiServices
{
    /// <summary>
    /// Builds the AI services over one local Ollama instance. The HttpClient
    /// is created once and shared. Pass a preloaded HttpClient to reuse one.
    /// No network call happens here.
    /// </summary>
    public static LocalAiServices Create(string home, AuditLog audit, LocalAiSettings settings,
        System.Net.Http.HttpClient? http = null)
    {
        var client = new OllamaClient(http ?? OllamaClient.CreateHttp(), settings.BaseUrl);
        var knowledge = new KnowledgeBase(home, new OllamaEmbedder(client, settings.EmbedModel), audit);

        return new LocalAiServices {
            Assistant = new LocalAssistant(new OllamaProvider(client, settings.ChatModel), knowledge, audit),
            Knowledge = knowledge,
            CheckStatus = ct => LocalAiSetup.CheckAsync(client, settings.ChatModel, settings.EmbedModel, ct),
            ChatModel = settings.ChatModel,
            EmbedModel = settings.EmbedModel,
        };
    }

    public required LocalAssistant            Assistant   { get; init; }
    public required KnowledgeBase             Knowledge   { get; init; }
    public required Func<CancellationToken, Task<LocalAiStatus>> CheckStatus { get; init; }
    public string ChatModel  { get; init; } = "llama3.2";
    public string EmbedModel { get; init; } = "nomic-embed-text";
}
