namespace Synenia.App.Core.Services.ComputerUse;

/// <summary>The LLM providers and models Computer Use can drive; "custom" is an OpenAI-compatible endpoint set in the settings.</summary>
public class ComputerUseLlmService
{
    public static readonly ComputerUseProvider[] Providers =
    [
        new("openai", "OpenAI", [new("gpt-4o", "GPT-4o"), new("gpt-4o-mini", "GPT-4o mini")]),
        new("anthropic", "Anthropic", [new("claude-3-5-sonnet-latest", "Claude 3.5 Sonnet")]),
        new("custom", "Custom (OpenAI-compatible)", []),
    ];
}

/// <summary>A Computer Use LLM provider with its models.</summary>
public sealed record ComputerUseProvider(string Id, string DisplayName, IReadOnlyList<ComputerUseModel> Models);

/// <summary>A model a Computer Use provider offers.</summary>
public sealed record ComputerUseModel(string Id, string DisplayName);
