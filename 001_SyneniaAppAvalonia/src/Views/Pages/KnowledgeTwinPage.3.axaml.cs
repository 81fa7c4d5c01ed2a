using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class KnowledgeTwinPage : UserControl
{
}
