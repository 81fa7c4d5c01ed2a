/*
 * Builds small Avalonia controls in code for MainWindow: a horizontal StackPanel with 8-unit
 * spacing, a vertical one with 10, and an 8x8 dot indicator driven by the data context's IsActive
 * value. Each call returns a new control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;

namespace Synenia.App.Avalonia.Views;

public partial class MainWindow : Window
{
    private static class LayoutTemplates
    {
        public static Control BuildHorizontalRow()
        {
            var row = new StackPanel();
            // Template priority means a local value set later on the returned panel overrides this
            // spacing and orientation.
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            row.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return row;
        }

        public static Control BuildActiveIndicator()
        {
            var panel = new Panel();

            var activeDot = new Ellipse { Width = 8, Height = 8 };
            // Fill follows the resource observable, so the dot recolors when the resource changes.
            activeDot.Bind(Shape.FillProperty, activeDot.GetResourceObservable("AccentBlue"));
            activeDot.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
            panel.Children.Add(activeDot);

            var inactiveDot = new Ellipse { Width = 8, Height = 8 };
            inactiveDot.Bind(Shape.FillProperty, inactiveDot.GetResourceObservable("BorderDefault"));
            // The "!" negates IsActive, so one dot shows at a time; both sit stacked in the same
            // Panel cell.
            inactiveDot.Bind(Visual.IsVisibleProperty, new Binding("!IsActive"));
            panel.Children.Add(inactiveDot);

            return panel;
        }

        public static Control BuildVerticalStack()
        {
            var stack = new StackPanel();
            stack.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
            return stack;
        }
    }
}
