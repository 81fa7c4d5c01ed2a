using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Synenia.App.Core.Models;

namespace Synenia.App.Avalonia.Views.Controls;

/// <summary>Grid view of one Excel sheet in the project editor: its DataContext is the <see cref="ExcelSheet"/>, one cell a text.</summary>
public class ExcelSheetGridControl : UserControl
{
    public ExcelSheetGridControl() => DataContextChanged += (_, _) => Build();

    private void Build()
    {
        if (DataContext is not ExcelSheet sheet) return;
        var columns = sheet.Rows.Count == 0 ? 0 : sheet.Rows.Max(r => r.Count);
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("Auto", columns))),
            RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("Auto", sheet.Rows.Count))),
        };
        for (var r = 0; r < sheet.Rows.Count; r++)
        for (var c = 0; c < sheet.Rows[r].Count; c++)
        {
            var cell = new Border
            {
                BorderThickness = new Thickness(0, 0, 1, 1),
                Padding = new Thickness(6, 2),
                Child = new TextBlock { Text = sheet.Rows[r][c], FontSize = 12, MaxWidth = 320 },
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
            };
            Grid.SetRow(cell, r);
            Grid.SetColumn(cell, c);
            grid.Children.Add(cell);
        }
        Content = new ScrollViewer { HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = grid };
    }
}
