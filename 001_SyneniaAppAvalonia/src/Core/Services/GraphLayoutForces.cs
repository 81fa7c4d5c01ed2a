namespace Synenia.App.Core.Services;

/// <summary>Force settings of the graph layout simulation.</summary>
public sealed record GraphLayoutForces(double Repulsion, double Attraction, double IdealDistance)
{
    public static GraphLayoutForces Default { get; } = new(5000, 0.01, 100);
}
