using Synenia.App.Core.Services.Knowledge;
using Synenia.App.Core.Services.Skills;

namespace Synenia.App.Core.Services.Llm;

/// <summary>The editor's AI rewrite actions.</summary>
public enum AiEditorAction { Rephrase, Expand, Shorten, Continue, Summarize, FixGrammar }

/// <summary>Streams LLM rewrites of editor text (with retrieval hits) for the editor's AI actions and skills.</summary>
public class AiEditorActionsService
{
    public bool IsConfigured => throw new NotImplementedException();

    public IAsyncEnumerable<string> StreamActionAsync(AiEditorAction action, string input, Action<IReadOnlyList<RagHit>> onRagHits, CancellationToken ct)
        => throw new NotImplementedException();

    public IAsyncEnumerable<string> StreamSkillAsync(Skill skill, string input, Action<IReadOnlyList<RagHit>> onRagHits, CancellationToken ct)
        => throw new NotImplementedException();
}
