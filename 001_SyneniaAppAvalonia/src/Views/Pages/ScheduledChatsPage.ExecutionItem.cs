/*
 * Builds in code the card that displays one scheduled-chat execution record: a bordered grid with
 * a status icon, a details column holding the run time and any error, and a duration on the right.
 * Every value comes from bindings by property name against the item's data context, so one built
 * card can display any execution item. Theme brushes are attached through resource observables
 * rather than fixed colours, so they update when the resources they resolve to change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Material.Icons;
using Material.Icons.Avalonia;
using Synenia.App.Core.Models.Chat;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ScheduledChatsPage : UserControl
{
    /// <summary>
    /// The builder ignores the item and builds an identical card each time; passing true allows the
    /// list to recycle built cards, which works because all content flows through data-context
    /// bindings.
    /// </summary>
    private static readonly IDataTemplate ExecutionItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildExecutionItem(), true);

    private static Control BuildExecutionItem()
    {
        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1)
        };
        BindResource(border, Border.BackgroundProperty, "SurfaceSubtle");
        BindResource(border, Border.BorderBrushProperty, "BorderDefault");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        border.Child = grid;

        var statusIcon = new MaterialIcon
        {
            Width = 20,
            Height = 20,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!MaterialIcon.KindProperty] = new Binding("Success")
            {
                Converter = new FuncValueConverter<bool?, MaterialIconKind>(ok => ok == false ? MaterialIconKind.AlertCircle : MaterialIconKind.CheckCircle)
            }
        };
        Grid.SetColumn(statusIcon, 0);
        // A failed run shows in the danger colour, the others in the success colour.
        statusIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("Success")
        {
            Converter = new FuncValueConverter<bool?, object?>(ok => statusIcon.FindResource(ok == false ? "StatusDanger" : "StatusSuccess"))
        });
        grid.Children.Add(statusIcon);

        var details = new StackPanel
        {
            Spacing = 2
        };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var executedAtText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding("ExecutedAt")
            {
                StringFormat = "{0:dd.MM.yyyy HH:mm:ss}"
            }
        };
        BindResource(executedAtText, TextBlock.ForegroundProperty, "TextPrimary");
        details.Children.Add(executedAtText);

        var errorText = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
            [!Visual.IsVisibleProperty] = new Binding("ErrorMessage")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            }
        };
        BindResource(errorText, TextBlock.ForegroundProperty, "StatusDanger");
        details.Children.Add(errorText);

        // StringFormat appends the unit to the single bound value, so 250 is shown as 250ms.
        var durationBinding = new MultiBinding
        {
            StringFormat = "{0}ms"
        };
        durationBinding.Bindings.Add(new Binding("ExecutionTimeMs"));

        var durationText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = durationBinding
        };
        Grid.SetColumn(durationText, 2);
        BindResource(durationText, TextBlock.ForegroundProperty, "TextMuted");
        grid.Children.Add(durationText);

        return border;
    }

    /// <summary>
    /// The observable supplies the resource's current value and later changes for this control, so
    /// the bound property follows resource updates instead of keeping one snapshot.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }
}
