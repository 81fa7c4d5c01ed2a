/*
 * Builds, in code, the row template that displays each process step and hooks the page's
 * drag-and-drop into the view model. StepTemplate creates a new row for each item through
 * BuildStepRow, which lays out a four-column grid holding a step number, a type badge, value and
 * target lines, and move and delete buttons. Text and visibility bindings resolve against the step
 * item itself. The action buttons instead look up their commands on the enclosing ItemsControl's
 * DataContext and pass the step as the parameter. Drops that carry the step-index format are
 * handed to the view model's StepDropCommand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Synenia.App.Avalonia.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProcessesPage : UserControl
{
    /// <summary>
    /// Both lambda arguments (the item and the namescope) are ignored, and every realization builds
    /// a separate control tree, so no controls are shared between rows.
    /// </summary>
    public static FuncDataTemplate<object> StepTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildStepRow());

    public ProcessesPage()
    {
        InitializeComponent();
        // Handlers attached to the page also receive drag events raised over its child rows, not
        // only over the page's empty surface.
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        // With no ProcessesViewModel as DataContext, such as before the page is bound, the drop
        // does nothing.
        if (DataContext is not ProcessesViewModel vm) return;
        // Drops without the step-index format, for example files, are ignored. Otherwise the whole
        // DataTransfer is passed to the command unchanged.
        if (e.DataTransfer.Contains(StepIndexFormat))
        {
            vm.StepDropCommand.Execute(e.DataTransfer);
        }
    }

    private static Control BuildStepRow()
    {
        var root = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            BorderThickness = new Thickness(1)
        };
        // DynamicResource bindings let the row's colors follow resource or theme changes at
        // runtime.
        root.Bind(Border.BackgroundProperty, new DynamicResourceExtension("InputBackground"));
        root.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));

        // The number, badge and action columns size to their content, and the details column takes
        // the remaining width. Long values are therefore trimmed instead of pushing the buttons
        // out of view.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
        root.Child = grid;

        var stepNumber = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 24
        };
        Grid.SetColumn(stepNumber, 0);
        // The path resolves against the row's DataContext, which is the step item the template was
        // realized for.
        stepNumber.Bind(TextBlock.TextProperty, new Binding("StepNumber"));
        stepNumber.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
        grid.Children.Add(stepNumber);

        var typeBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0)
        };
        Grid.SetColumn(typeBadge, 1);
        typeBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentBlueSubtle"));
        var typeText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        typeText.Bind(TextBlock.TextProperty, new Binding("Type"));
        typeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));
        typeBadge.Child = typeText;
        grid.Children.Add(typeBadge);

        var details = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0)
        };
        Grid.SetColumn(details, 2);
        details.Children.Add(BuildDetailLine("Value", 13, "TextPrimary"));
        details.Children.Add(BuildDetailLine("Target", 12, "TextMuted"));
        grid.Children.Add(details);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 3);
        actions.Children.Add(BuildActionButton("Processes_MoveUp", "MoveStepUpCommand", MaterialIconKind.ArrowUp, "TextMuted"));
        actions.Children.Add(BuildActionButton("Processes_MoveDown", "MoveStepDownCommand", MaterialIconKind.ArrowDown, "TextMuted"));
        actions.Children.Add(BuildActionButton("Processes_DeleteStep", "DeleteStepCommand", MaterialIconKind.Delete, "DangerRed"));
        grid.Children.Add(actions);

        return root;
    }

    private static TextBlock BuildDetailLine(string path, double fontSize, string foregroundKey)
    {
        var line = new TextBlock
        {
            FontSize = fontSize,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        line.Bind(TextBlock.TextProperty, new Binding(path));
        line.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(foregroundKey));
        // Hides the line when the bound string is null or empty. A step with no Target then shows
        // only its Value line.
        line.Bind(Visual.IsVisibleProperty, new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty });
        return line;
    }

    private static Button BuildActionButton(string toolTipKey, string commandName, MaterialIconKind iconKind, string iconBrushKey)
    {
        var button = new Button
        {
            Padding = new Thickness(4),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        button.Bind(ToolTip.TipProperty, new DynamicResourceExtension(toolTipKey));
        // The row's own DataContext is the step, so the command is found on the nearest
        // ItemsControl ancestor's DataContext. For example, "DeleteStepCommand" becomes the path
        // "DataContext.DeleteStepCommand".
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // A path-less Binding yields the row's DataContext, so each command receives the step item
        // it was clicked on.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var icon = new MaterialIcon
        {
            Kind = iconKind,
            Width = 16,
            Height = 16
        };
        // The icon's tint comes from the given resource key, so delete uses DangerRed while the
        // move arrows use TextMuted.
        icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension(iconBrushKey));
        button.Content = icon;
        return button;
    }
}
