using System.Net.Http.Json;
using System.Text.Json;

namespace Alneto.Core;

/// <summary>
/// Talks to a local Ollama over its own HTTP API (/api/tags, /api/chat, /api/embed), never streamed.
/// The address comes from ALNETO_OLLAMA_URL, else <see cref="LocalAiDefaults.BaseUrl"/>.
/// </summary>
public sealed class OllamaClient
{
    public const string UrlSetting = "ALNETO_OLLAMA_URL";

    private readonly HttpClient _http;
    public string BaseUrl { get; }

    public OllamaClient(HttpClient http, string baseUrl)
    {
        _http = http;
        BaseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>The Ollama address from the environment, else the default local one.</summary>
    public static string ResolveBaseUrl(Func<string, string?> env) =>
        env(UrlSetting) is { Length: > 0 } url ? url.Trim() : LocalAiDefaults.BaseUrl;

    /// <summary>An HttpClient for a local model: no proxy (it is this machine) and a long timeout.</summary>
    public static HttpClient CreateHttp() =>
        new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>Names of the models Ollama has pulled.</summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Get, "/api/tags", null, ct).ConfigureAwait(false);
        return doc.RootElement.TryGetProperty("models", out var models)
            ? models.EnumerateArray().Select(m => m.GetProperty("name").GetString() ?? "").ToList()
            : [];
    }

    /// <summary>One chat turn: the model's reply to the messages.</summary>
    public async Task<string> ChatAsync(string model, IReadOnlyList<(string Role, string Content)> messages, CancellationToken ct = default)
    {
        var body = new
        {
            model,
            stream = false,
            messages = messages.Select(m => new { role = m.Role, content = m.Content }).ToArray()
        };
        using var doc = await SendAsync(HttpMethod.Post, "/api/chat", body, ct).ConfigureAwait(false);
        return doc.RootElement.GetProperty("message").GetProperty("content").GetString() ?? "";
    }

    /// <summary>One vector per input text.</summary>
    public async Task<float[][]> EmbedAsync(string model, IReadOnlyList<string> texts, CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Post, "/api/embed", new { model, input = texts }, ct).ConfigureAwait(false);
        return doc.RootElement.GetProperty("embeddings").EnumerateArray()
            .Select(v => v.EnumerateArray().Select(x => x.GetSingle()).ToArray()).ToArray();
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, BaseUrl + path);
        if (body != null) req.Content = JsonContent.Create(body);
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new InvalidOperationException($"The local AI (Ollama) at {BaseUrl} is not reachable: {e.Message}", e);
        }
        using (resp)
        {
            AiHttp.ThrowIfFailed(resp, "Ollama");
            return JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
    }
}

/// <summary>The on-device chat model, served by Ollama.</summary>
public sealed class OllamaProvider(OllamaClient client, string model) : ILocalAiProvider
{
    public string Name => "ollama:" + model;

    public Task<string> CompleteAsync(string system, string user, CancellationToken ct = default) =>
        ChatAsync([("system", system), ("user", user)], ct);

    public Task<string> ChatAsync(IReadOnlyList<(string Role, string Content)> messages, CancellationToken ct = default) =>
        client.ChatAsync(model, messages, ct);
}

/// <summary>
/// Embeddings from Ollama for the knowledge base. nomic-embed-text wants its texts marked as a
/// search question or a document; the flag says which.
/// </summary>
public sealed class OllamaEmbedder(OllamaClient client, string model) : IEmbedder
{
    public string Name => "ollama:" + model;

    public Task<float[][]> EmbedAsync(IReadOnlyList<string> texts, bool isQuery, CancellationToken ct = default)
    {
        if (!model.StartsWith("nomic-embed", StringComparison.OrdinalIgnoreCase))
            return client.EmbedAsync(model, texts, ct);
        var prefix = isQuery ? "search_query: " : "search_document: ";
        return client.EmbedAsync(model, texts.Select(t => prefix + t).ToList(), ct);
    }
}
