namespace Synenia.Engine.Ide;

/// <summary>The IDEs a routine run can open.</summary>
public enum IdeType
{
    VsCode,
    Cursor,
    Windsurf,
}
