using Avalonia.Controls;
using Newtonsoft.Json.Linq;
using Synenia.App.Core.Models.A2UI;

namespace Synenia.App.Avalonia.Views.Controls.A2UI;

/// <summary>Hosts an A2UI surface: resolves properties against its data model, renders components and reports actions.</summary>
public class A2UIRendererControl : ContentControl
{
    private readonly Dictionary<string, A2UIComponent> _components = new();

    public JObject DataModel { get; private set; } = new();

    public event Action<string, Dictionary<string, object?>>? ActionDispatched;

    public void Render(IEnumerable<A2UIComponent> components, string rootId, JObject? dataModel = null)
    {
        _components.Clear();
        foreach (var c in components) _components[c.Id] = c;
        DataModel = dataModel ?? new JObject();
        Content = GetComponentById(rootId) is { } root ? A2UIPrimitiveFactory.Create(root, this) : null;
    }

    public A2UIComponent? GetComponentById(string id) => _components.GetValueOrDefault(id);

    public IReadOnlyList<Control> RenderChildren(A2UIComponent c) =>
        (c.Children ?? new List<string>()).Select(GetComponentById).OfType<A2UIComponent>()
            .Select(child => A2UIPrimitiveFactory.Create(child, this)).ToList();

    public string? GetBindingPath(string prop, A2UIComponent c) =>
        c.Props.TryGetValue(prop, out var raw) ? raw switch
        {
            A2UIBoundValue b => b.Path,
            JObject o => o.Value<string>("path"),
            _ => null,
        } : null;

    public object? ResolveBinding(string prop, A2UIComponent c)
    {
        if (!c.Props.TryGetValue(prop, out var raw)) return null;
        if (GetBindingPath(prop, c) is { } path) return Unwrap(DataModel.SelectToken(ToJsonPath(path)));
        return raw is A2UIBoundValue b ? b.Literal : raw;
    }

    public T GetProp<T>(A2UIComponent c, string name, T defaultValue)
    {
        var value = ResolveBinding(name, c);
        if (value is null) return defaultValue;
        if (value is T typed) return typed;
        try
        {
            if (typeof(T) == typeof(string)) return (T)(object)(value.ToString() ?? "");
            return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
        {
            return defaultValue;
        }
    }

    public void UpdateDataModel(string path, object? value)
    {
        var parts = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        var node = DataModel;
        foreach (var part in parts[..^1])
        {
            if (node[part] is not JObject next) node[part] = next = new JObject();
            node = next;
        }
        node[parts[^1]] = value is null ? JValue.CreateNull() : JToken.FromObject(value);
    }

    public void DispatchAction(string eventName, A2UIComponent c, A2UIAction action)
    {
        var context = action.Context.ToDictionary(kv => kv.Key,
            kv => kv.Value.Path is { } p ? Unwrap(DataModel.SelectToken(ToJsonPath(p))) : kv.Value.Literal);
        DispatchActionDirect(action.Name ?? eventName, c, context);
    }

    public void DispatchActionDirect(string actionName, A2UIComponent c, Dictionary<string, object?> context) =>
        ActionDispatched?.Invoke(actionName, context);

    private static string ToJsonPath(string path) => string.Join('.', path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries));

    private static object? Unwrap(JToken? token) => token switch
    {
        null => null,
        JValue v => v.Value,
        _ => token,
    };
}
