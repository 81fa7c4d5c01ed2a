using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.Models;

/// <summary>One key/value line of a note's YAML frontmatter.</summary>
public partial class FrontmatterProperty : ObservableObject
{
    [ObservableProperty]
    private string _key = "";

    [ObservableProperty]
    private string _value = "";
}
