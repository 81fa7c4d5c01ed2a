using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Synenia.App.Core.Services.Knowledge;
using Synenia.App.Core.Services.Skills;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Core.Services.Llm;

/// <summary>The editor's AI rewrite actions.</summary>
public enum AiEditorAction { Rephrase, Expand, Shorten, Continue, Summarize, FixGrammar }

/// <summary>Streams LLM rewrites of editor text (with retrieval hits) for the editor's AI actions and skills.</summary>
public class AiEditorActionsService
{
    // Settings keys of the LLM provider settings (Ai_CustomBaseUrl / Ai_Model / Ai_ApiKey in the settings texts).
    public const string BaseUrlKey = "Llm:CustomBaseUrl";
    public const string ModelKey = "Llm:Model";
    public const string ApiKeyKey = "Llm:ApiKey";
    private const string DefaultBaseUrl = "https://api.openai.com/v1";

    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly ConfigurationService _config;
    private readonly SidebarViewModel _sidebar;

    public AiEditorActionsService(ConfigurationService config, SidebarViewModel sidebar)
    {
        _config = config;
        _sidebar = sidebar;
    }

    /// <summary>A model is chosen and there is an endpoint that can be reached: an API key, or an own (local) base URL.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_config.GetSetting(ModelKey))
        && (!string.IsNullOrWhiteSpace(_config.GetSetting(ApiKeyKey)) || !string.IsNullOrWhiteSpace(_config.GetSetting(BaseUrlKey)));

    public IAsyncEnumerable<string> StreamActionAsync(AiEditorAction action, string input, Action<IReadOnlyList<RagHit>> onRagHits, CancellationToken ct)
        => StreamAsync(action switch
        {
            AiEditorAction.Rephrase => "Rephrase the text in other words, keeping its meaning and language.",
            AiEditorAction.Expand => "Expand the text with more detail, keeping its language.",
            AiEditorAction.Shorten => "Shorten the text, keeping its meaning and language.",
            AiEditorAction.Continue => "Continue writing after the text, in its style and language.",
            AiEditorAction.Summarize => "Summarize the text, in its language.",
            _ => "Fix the grammar and spelling of the text.",
        } + " Reply with the resulting text only.", input, onRagHits, ct);

    /// <summary>Runs a skill: the body of its SKILL.md (without frontmatter) is the instruction for the text.</summary>
    public IAsyncEnumerable<string> StreamSkillAsync(Skill skill, string input, Action<IReadOnlyList<RagHit>> onRagHits, CancellationToken ct)
    {
        var body = File.Exists(skill.FilePath) ? new FrontmatterService().Parse(File.ReadAllText(skill.FilePath)).Body : skill.Description;
        return StreamAsync(body.Trim() + "\nApply this skill to the text. Reply with the resulting text only.", input, onRagHits, ct);
    }

    private async IAsyncEnumerable<string> StreamAsync(string instruction, string input, Action<IReadOnlyList<RagHit>> onRagHits,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var (hits, context) = await Task.Run(() => Retrieve(input), ct);
        onRagHits(hits);

        var system = context.Length == 0 ? instruction : instruction + "\n\nNotes from the project that may help:\n" + context;
        using var request = ChatRequest(_config, new JsonObject
        {
            ["stream"] = true,
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = system },
                new JsonObject { ["role"] = "user", ["content"] = input }),
        });
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
        // Server-sent events: one "data: {chunk}" line per delta, ending with "data: [DONE]".
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (!line.StartsWith("data:")) continue;
            var data = line[5..].Trim();
            if (data == "[DONE]") yield break;
            var delta = JsonNode.Parse(data)?["choices"]?[0]?["delta"]?["content"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(delta)) yield return delta;
        }
    }

    /// <summary>A chat-completions request to the provider in the LLM settings; the model is taken from them.</summary>
    public static HttpRequestMessage ChatRequest(ConfigurationService config, JsonObject body)
    {
        body["model"] = config.GetSetting(ModelKey);
        var baseUrl = config.GetSetting(BaseUrlKey);
        var request = new HttpRequestMessage(HttpMethod.Post,
            (string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl).TrimEnd('/') + "/chat/completions")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (config.GetSetting(ApiKeyKey) is { Length: > 0 } key)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return request;
    }

    /// <summary>The three note sections of the open project's index nearest to the text, as hits and as prompt context.</summary>
    private (IReadOnlyList<RagHit> Hits, string Context) Retrieve(string input)
    {
        var project = _sidebar.CurrentProjectPath;
        if (string.IsNullOrEmpty(project)) return ([], "");
        var query = IndexingService.Embed(input);
        var best = ProjectIndex.Load(project).Files
            .SelectMany(f => f.Chunks.Select(c => (File: f, Chunk: c, Score: IndexingService.Cosine(query, c.Embedding))))
            .Where(x => x.Score > 0.1)
            .OrderByDescending(x => x.Score)
            .Take(3)
            .ToList();
        var hits = best.Select(x => new RagHit(Path.GetFileName(x.File.Path), Path.Combine(project, x.File.Path),
            string.IsNullOrEmpty(x.Chunk.Heading) ? null : x.Chunk.Heading)).ToList();
        var context = string.Join("\n\n", best.Select(x => $"[{x.File.Path}{(x.Chunk.Heading.Length > 0 ? " › " + x.Chunk.Heading : "")}]\n{x.Chunk.Text}"));
        return (hits, context);
    }
}
