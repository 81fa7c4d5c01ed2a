namespace Synenia.App.Core.Services.ComputerUse;

/// <summary>The agent that operates the desktop for Computer Use; the page holds it.</summary>
public class ComputerUseAgent
{
}
