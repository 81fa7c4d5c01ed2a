using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Controls;

/// <summary>Grid view of one Excel sheet in the project editor.</summary>
public class ExcelSheetGridControl : UserControl
{
}
