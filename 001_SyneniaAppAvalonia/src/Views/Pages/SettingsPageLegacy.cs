/*
 * Builds in code the controls for one MCP server row and a bare WrapPanel. The row is a rounded
 * Border around a five-column Grid, which holds a status dot, a stack of name, status and error
 * text bound to the row's data item, and three buttons. Each button takes its command from the
 * DataContext of the nearest ancestor ItemsControl and passes the item's Name as the parameter, so
 * the row itself holds no command logic.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class SettingsPageLegacy : UserControl
{
	internal partial class ItemTemplates
	{
		public static object BuildMcpServerRow(IServiceProvider serviceProvider)
		{
			// The ancestor found is the ItemsControl, so the path must start with DataContext to
			// reach that control's view model. For example, "McpClientEditServerCommand" becomes
			// DataContext.McpClientEditServerCommand. Without the ancestor source, the path would
			// resolve against the row's own item.
			static Binding ServerCommand(string commandName) => new Binding("DataContext." + commandName)
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
				{
					AncestorType = typeof(ItemsControl)
				}
			};

			Border border = new Border
			{
				Margin = new Thickness(0.0, 4.0, 0.0, 4.0),
				Padding = new Thickness(12.0, 8.0, 12.0, 8.0),
				CornerRadius = new CornerRadius(6.0)
			};
			// Binding to the resource observable rather than reading it once lets the background
			// follow changes to that theme resource.
			border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SystemControlBackgroundChromeMediumLowBrush"));

			Grid grid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto")
			};
			border.Child = grid;

			Ellipse statusDot = new Ellipse
			{
				Width = 10.0,
				Height = 10.0,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0.0, 0.0, 10.0, 0.0)
			};
			Grid.SetColumn(statusDot, 0);
			// The grey fill comes from a style setter, which a local or bound Fill value on the
			// ellipse would outrank.
			statusDot.Styles.Add(new Style(x => x.OfType<Ellipse>())
			{
				Setters =
				{
					new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(0xFF808080))
				}
			});
			grid.Children.Add(statusDot);

			StackPanel details = new StackPanel
			{
				Spacing = 2.0,
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(details, 1);

			TextBlock nameText = new TextBlock
			{
				FontWeight = FontWeight.SemiBold
			};
			nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
			details.Children.Add(nameText);

			TextBlock statusText = new TextBlock
			{
				FontSize = 11.0,
				Opacity = 0.7
			};
			// For example, Status "Connected" and ToolCount 3 display as "Connected - 3 tools".
			statusText.Bind(TextBlock.TextProperty, new MultiBinding
			{
				StringFormat = "{0} - {1} tools",
				Bindings =
				{
					new Binding("Status"),
					new Binding("ToolCount")
				}
			});
			details.Children.Add(statusText);

			TextBlock errorText = new TextBlock
			{
				FontSize = 11.0,
				Opacity = 0.5
			};
			errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
			// The error text is hidden when ErrorMessage is null or empty, so it takes no space in
			// the stack.
			errorText.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage")
			{
				Converter = StringConverters.IsNotNullOrEmpty
			});
			errorText.Foreground = new ImmutableSolidColorBrush(0xFFCD5C5C);
			errorText.TextWrapping = TextWrapping.Wrap;
			details.Children.Add(errorText);

			grid.Children.Add(details);

			Button reconnectButton = new Button();
			Grid.SetColumn(reconnectButton, 2);
			reconnectButton.Bind(ContentControl.ContentProperty, reconnectButton.GetResourceObservable("Settings_McpReconnect"));
			reconnectButton.Classes.Add("SyneniaButton");
			reconnectButton.Margin = new Thickness(4.0, 0.0, 4.0, 0.0);
			reconnectButton.Bind(Button.CommandProperty, ServerCommand("McpClientReconnectServerCommand"));
			// The handler receives only the server's Name, so it identifies the server by name
			// alone.
			reconnectButton.Bind(Button.CommandParameterProperty, new Binding("Name"));
			grid.Children.Add(reconnectButton);

			Button editButton = new Button();
			Grid.SetColumn(editButton, 3);
			editButton.Bind(ContentControl.ContentProperty, editButton.GetResourceObservable("Common_Edit"));
			editButton.Classes.Add("SyneniaButton");
			editButton.Margin = new Thickness(4.0, 0.0, 4.0, 0.0);
			editButton.Bind(Button.CommandProperty, ServerCommand("McpClientEditServerCommand"));
			editButton.Bind(Button.CommandParameterProperty, new Binding("Name"));
			grid.Children.Add(editButton);

			Button removeButton = new Button();
			Grid.SetColumn(removeButton, 4);
			// This button uses literal text, while the other two buttons take their captions from
			// resources.
			removeButton.Content = "X";
			removeButton.Classes.Add("SyneniaButton");
			removeButton.Bind(Button.CommandProperty, ServerCommand("McpClientRemoveServerCommand"));
			removeButton.Bind(Button.CommandParameterProperty, new Binding("Name"));
			grid.Children.Add(removeButton);

			return border;
		}

		public static object BuildWrapPanel(IServiceProvider serviceProvider)
		{
			// Each call returns a new panel with no children or settings.
			return new WrapPanel();
		}
	}
}
