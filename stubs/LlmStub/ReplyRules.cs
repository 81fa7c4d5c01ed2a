// Stand-in for an LLM's answers: the reply is computed from the request's text by plain rules.
using System.Text.RegularExpressions;

namespace LlmStub;

/// <summary>
/// Picks a rule from the instruction (system messages, else the last user message): shorten, summarize, expand,
/// continue, rephrase, fix grammar; anything else is answered with a short account of the user's message.
/// The rule is applied to the last user message.
/// </summary>
public static class ReplyRules
{
    private static readonly HashSet<string> Fillers = new(StringComparer.OrdinalIgnoreCase)
    {
        "very", "really", "just", "quite", "actually", "basically", "simply", "rather", "somewhat", "totally",
        "literally", "definitely", "certainly", "extremely", "pretty", "truly", "honestly", "obviously", "indeed",
    };

    private static readonly Dictionary<string, string> Synonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["big"] = "large", ["large"] = "big", ["small"] = "little", ["little"] = "small", ["quick"] = "fast", ["fast"] = "quick",
        ["show"] = "display", ["use"] = "employ", ["help"] = "assist", ["start"] = "begin", ["begin"] = "start",
        ["end"] = "finish", ["finish"] = "end", ["important"] = "significant", ["get"] = "obtain", ["make"] = "create",
        ["buy"] = "purchase", ["need"] = "require", ["good"] = "fine", ["bad"] = "poor", ["easy"] = "simple", ["hard"] = "difficult",
        ["often"] = "frequently", ["many"] = "numerous", ["idea"] = "notion", ["answer"] = "reply", ["ask"] = "inquire",
    };

    public static string Reply(IReadOnlyList<(string Role, string Content)> messages)
    {
        var text = messages.LastOrDefault(m => m.Role == "user").Content ?? "";
        var system = string.Join("\n", messages.Where(m => m.Role == "system").Select(m => m.Content));
        var instruction = (system.Length > 0 ? system : text).ToLowerInvariant();
        string First(params string[] keys) => keys.Select(k => (Key: k, At: instruction.IndexOf(k, StringComparison.Ordinal)))
            .Where(x => x.At >= 0).OrderBy(x => x.At).Select(x => x.Key).FirstOrDefault() ?? "";

        return First("shorten", "summar", "expand", "continue", "rephrase", "grammar") switch
        {
            "shorten" => Shorten(text),
            "summar" => Summarize(text),
            "expand" => Expand(text),
            "continue" => Continue(text),
            "rephrase" => Rephrase(text),
            "grammar" => FixGrammar(text),
            _ => $"You wrote {Words(text).Count} words in {Sentences(text).Count} sentences. {Summarize(text)}".Trim(),
        };
    }

    private static List<string> Words(string text) => Regex.Matches(text, @"[\p{L}\p{N}'’-]+").Select(m => m.Value).ToList();

    private static List<string> Sentences(string text) =>
        Regex.Split(text.Trim(), @"(?<=[.!?])\s+").Where(s => s.Length > 0).ToList();

    /// <summary>Several sentences: the first half of them. One sentence: fillers and brackets dropped, else its first two thirds.</summary>
    public static string Shorten(string text)
    {
        var sentences = Sentences(text);
        if (sentences.Count > 1) return string.Join(" ", sentences.Take((sentences.Count + 1) / 2));
        var trimmed = text.Trim();
        var lean = Regex.Replace(trimmed, @"\s*\([^)]*\)", "");
        lean = Regex.Replace(lean, @"\b[\p{L}]+\b\s*", m => Fillers.Contains(m.Value.Trim()) ? "" : m.Value);
        lean = Regex.Replace(lean, @"\s{2,}", " ").Trim();
        if (lean.Length > 0 && lean.Length < trimmed.Length) return char.ToUpper(lean[0]) + lean[1..];
        var words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 3) return trimmed;
        return string.Join(" ", words.Take((words.Length * 2 + 2) / 3)).TrimEnd(',', ';', ':') + ".";
    }

    /// <summary>The first sentence of every paragraph.</summary>
    public static string Summarize(string text) =>
        string.Join(" ", Regex.Split(text.Trim(), @"\n\s*\n").Select(p => Sentences(p).FirstOrDefault() ?? "").Where(s => s.Length > 0));

    /// <summary>The longest distinct words of the text (at least 5 letters), in the order they appear.</summary>
    private static List<string> KeyTerms(string text, int count)
    {
        var words = Words(text).Where(w => w.Length >= 5).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var keep = words.OrderByDescending(w => w.Length).Take(count).ToHashSet();
        return words.Where(keep.Contains).ToList();
    }

    private static string JoinTerms(List<string> terms) =>
        terms.Count <= 1 ? string.Concat(terms) : string.Join(", ", terms.Take(terms.Count - 1)) + " and " + terms[^1];

    /// <summary>The text, then a sentence naming what it covers.</summary>
    public static string Expand(string text)
    {
        var terms = KeyTerms(text, 3);
        var trimmed = text.Trim();
        return terms.Count == 0 ? trimmed : $"{trimmed} In more detail, this concerns {JoinTerms(terms)}, each of which matters here.";
    }

    /// <summary>A following sentence that picks up the last sentence's key terms.</summary>
    public static string Continue(string text)
    {
        var terms = KeyTerms(Sentences(text).LastOrDefault() ?? "", 2);
        return terms.Count == 0 ? " What comes next follows from this." : $" Building on {JoinTerms(terms)}, the next step follows from this.";
    }

    /// <summary>Words swapped for synonyms (keeping capitals); with none to swap, the sentences in reverse order.</summary>
    public static string Rephrase(string text)
    {
        var swapped = Regex.Replace(text.Trim(), @"\b[\p{L}]+\b", m =>
        {
            if (!Synonyms.TryGetValue(m.Value, out var other)) return m.Value;
            return char.IsUpper(m.Value[0]) ? char.ToUpper(other[0]) + other[1..] : other;
        });
        if (swapped != text.Trim()) return swapped;
        var sentences = Sentences(text);
        return sentences.Count > 1 ? string.Join(" ", Enumerable.Reverse(sentences)) : "In other words: " + text.Trim();
    }

    /// <summary>Spacing mended, doubled words dropped, "i" capitalised, sentences capitalised and ended with a full stop.</summary>
    public static string FixGrammar(string text)
    {
        var s = Regex.Replace(text.Trim(), @"[ \t]{2,}", " ");
        s = Regex.Replace(s, @"\s+([,.;:!?])", "$1");
        s = Regex.Replace(s, @"([,;:])(?=\p{L})", "$1 ");
        s = Regex.Replace(s, @"\b(\p{L}+)(\s+\1\b)+", "$1", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\bi\b", "I");
        s = Regex.Replace(s, @"(^|[.!?]\s+)(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpper());
        if (s.Length > 0 && char.IsLetterOrDigit(s[^1])) s += ".";
        return s;
    }
}
