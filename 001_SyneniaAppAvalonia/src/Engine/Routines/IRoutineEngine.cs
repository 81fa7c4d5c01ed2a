namespace Synenia.Engine.Routines;

/// <summary>The app's routine engine: starts routine runs.</summary>
public interface IRoutineEngine
{
    Task StartRunAsync(RoutineStartRequest request);
}
