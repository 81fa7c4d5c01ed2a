/*
 * Builds one row for a list of Slack accounts in code: the account's display name on the left and
 * a disconnect button on the right. Bindings without a source resolve against the row's own data
 * context, so the row is meant to be shown for an item that has a DisplayName. Text and button
 * label come from dynamic resources, so they follow resource changes at runtime.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class IntegrationsPage : UserControl
{
    public IntegrationsPage() => InitializeComponent();

    private partial class IntegrationsPageBuilder
    {
        public static object BuildSlackAccountRow(IServiceProvider serviceProvider)
        {
            // The star column takes the leftover width for the name, and the Auto column keeps the
            // button at its natural size.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 4, 0, 0)
            };

            var nameText = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameText, 0);
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            grid.Children.Add(nameText);

            var disconnectButton = new Button();
            Grid.SetColumn(disconnectButton, 1);
            disconnectButton.Classes.Add("SyneniaSecondary");
            disconnectButton.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("Slack_Disconnect"));
            // The row's data context is the account item, so the command comes from the data
            // context of the nearest ItemsControl ancestor.
            disconnectButton.Bind(Button.CommandProperty, new Binding("DataContext.DisconnectSlackCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A path-less binding passes the row's own account item to the command.
            disconnectButton.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(disconnectButton);

            return grid;
        }
    }
}
