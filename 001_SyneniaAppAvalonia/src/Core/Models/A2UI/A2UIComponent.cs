namespace Synenia.App.Core.Models.A2UI;

/// <summary>One component of an agent-generated A2UI surface: its type, properties, actions and child ids.</summary>
public class A2UIComponent
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public IDictionary<string, object?> Props { get; set; } = new Dictionary<string, object?>();
    public IDictionary<string, A2UIAction> Actions { get; set; } = new Dictionary<string, A2UIAction>();
    public List<string>? Children { get; set; }
    public A2UIBoundValue? Visible { get; set; }
    public IDictionary<string, string>? Style { get; set; }
}

/// <summary>An action a component sends back to the agent, with its context values.</summary>
public class A2UIAction
{
    public string? Name { get; set; }
    public IDictionary<string, A2UIBoundValue> Context { get; set; } = new Dictionary<string, A2UIBoundValue>();
}

/// <summary>A value that is either a literal or a path into the surface's data model.</summary>
public class A2UIBoundValue
{
    public object? Literal { get; set; }
    public string? Path { get; set; }
}
