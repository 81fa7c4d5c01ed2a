using Avalonia.Controls;

namespace Synenia.App.Avalonia.Controls;

/// <summary>Drop-down list in the flat settings style; behaves as a ComboBox.</summary>
public class FlatDropdown : ComboBox
{
    protected override Type StyleKeyOverride => typeof(ComboBox);
}
