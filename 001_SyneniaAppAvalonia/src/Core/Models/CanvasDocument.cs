using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Synenia.App.Core.Models;

/// <summary>A canvas board in the JSON Canvas format: cards ("nodes") placed on a plane; the edges and any other fields are kept as read.</summary>
public class CanvasDocument
{
    [JsonProperty("nodes")] public List<CanvasCard> Cards { get; set; } = new();
    [JsonExtensionData] public Dictionary<string, JToken> OtherFields { get; set; } = new();
}

/// <summary>One card of a canvas board (a JSON Canvas node); a card may link to a project file.</summary>
public class CanvasCard
{
    [JsonProperty("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonProperty("x")] public double X { get; set; }
    [JsonProperty("y")] public double Y { get; set; }
    [JsonProperty("width")] public double Width { get; set; } = 240;
    [JsonProperty("height")] public double Height { get; set; } = 120;
    [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)] public string? Text { get; set; }
    [JsonProperty("file", NullValueHandling = NullValueHandling.Ignore)] public string? LinkedFilePath { get; set; }
    [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)] public string? Type { get; set; }
    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)] public string? Label { get; set; }
    [JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)] public string? Url { get; set; }
    [JsonExtensionData] public Dictionary<string, JToken> OtherFields { get; set; } = new();
}

/// <summary>Writes whole numbers without a fraction (JSON Canvas positions and sizes are integers), so a saved board keeps its numbers as read.</summary>
public class CanvasNumberConverter : JsonConverter<double>
{
    public override bool CanRead => false;

    public override void WriteJson(JsonWriter writer, double value, JsonSerializer serializer)
    {
        if (value % 1 == 0) writer.WriteValue((long)value);
        else writer.WriteValue(value);
    }

    public override double ReadJson(JsonReader reader, Type objectType, double existingValue, bool hasExistingValue, JsonSerializer serializer) =>
        throw new NotSupportedException();
}
