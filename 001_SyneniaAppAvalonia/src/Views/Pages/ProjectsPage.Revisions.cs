/*
 * Builds, in code rather than markup, the controls for one row of a revision list, so the row can
 * be used as an item template whose DataContext is a revision item. The text fields bind by path
 * to the item's TimestampLocalDisplay, SizeDisplay and SessionId. Colours, the mono font and the
 * button labels are looked up by resource key through BindResource, so they follow later resource
 * changes. The restore button reaches past the item to the enclosing ItemsControl for its command,
 * and hands the row's item to that command. The outer Border is returned as object.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProjectsPage : UserControl
{
    private partial class ProjectsPageBuilder
    {
        // One entry of the revision list: timestamp, size and session on the left, restore button on the right.
        public static object BuildRevisionRow(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 2),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6)
            };
            BindResource(border, Border.BackgroundProperty, "InputBackground");
            BindResource(border, Border.BorderBrushProperty, "BorderDefault");

            // The star column takes the remaining width and the Auto column fits the button, so
            // long text narrows the info side and never pushes the button out.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            border.Child = grid;

            var infoPanel = new StackPanel { Spacing = 2 };
            Grid.SetColumn(infoPanel, 0);
            grid.Children.Add(infoPanel);

            var timestampText = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12 };
            timestampText.Bind(TextBlock.TextProperty, new Binding("TimestampLocalDisplay"));
            BindResource(timestampText, TextBlock.ForegroundProperty, "TextPrimary");
            infoPanel.Children.Add(timestampText);

            var detailsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            infoPanel.Children.Add(detailsPanel);

            var sizeText = new TextBlock { FontSize = 10 };
            sizeText.Bind(TextBlock.TextProperty, new Binding("SizeDisplay"));
            BindResource(sizeText, TextBlock.ForegroundProperty, "TextMuted");
            detailsPanel.Children.Add(sizeText);

            // The bullet is fixed text; only its colour comes from resources.
            var separatorText = new TextBlock { Text = "•", FontSize = 10 };
            BindResource(separatorText, TextBlock.ForegroundProperty, "TextMuted");
            detailsPanel.Children.Add(separatorText);

            var sessionText = new TextBlock { FontSize = 10 };
            sessionText.Bind(TextBlock.TextProperty, new Binding("SessionId"));
            BindResource(sessionText, TextBlock.FontFamilyProperty, "MonoFontFamily");
            BindResource(sessionText, TextBlock.ForegroundProperty, "TextMuted");
            detailsPanel.Children.Add(sessionText);

            var restoreButton = new Button { Padding = new Thickness(8, 3, 8, 3) };
            Grid.SetColumn(restoreButton, 1);
            restoreButton.Classes.Add("SyneniaSubtle");
            // The row's DataContext is the revision item, not the page view model, so this binding
            // walks up to the nearest ItemsControl and reads the command from that control's
            // DataContext. Without the RelativeSource, the path would resolve against the item.
            restoreButton.Bind(Button.CommandProperty, new Binding("DataContext.RestoreRevisionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // A Binding with no path binds to the DataContext itself, so the command receives this
            // row's whole revision item.
            restoreButton.Bind(Button.CommandParameterProperty, new Binding());
            BindResource(restoreButton, ToolTip.TipProperty, "Projects_RestoreTooltip");
            grid.Children.Add(restoreButton);

            var buttonContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            restoreButton.Content = buttonContent;

            var restoreIcon = new MaterialIcon { Kind = MaterialIconKind.Restore, Width = 12, Height = 12 };
            buttonContent.Children.Add(restoreIcon);

            var restoreText = new TextBlock { FontSize = 11 };
            BindResource(restoreText, TextBlock.TextProperty, "Projects_RestoreShort");
            buttonContent.Children.Add(restoreText);

            return border;
        }

        /// <summary>
        /// GetResourceObservable resolves the key from this control upward through its ancestors
        /// and application resources. It pushes a new value whenever that resolution changes, so
        /// bound properties update without rebuilding the row.
        /// </summary>
        private static void BindResource(Control control, AvaloniaProperty property, string resourceKey)
        {
            control.Bind(property, control.GetResourceObservable(resourceKey));
        }
    }
}
