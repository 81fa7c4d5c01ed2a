using Synenia.Engine.Ide;

namespace Synenia.Engine.Routines;

/// <summary>Asks the routine engine to start one run of a routine in the given IDE.</summary>
public sealed record RoutineStartRequest(string RoutineId, IdeType Ide);
