#pragma warning disable 1591

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;
using Synenia.App.Avalonia.ViewModels;

namespace Synenia.App.Avalonia.Views.Pages {
    
    public partial class MailPage : UserControl {
        
        private static object BuildMessageItem(IServiceProvider _) {
            return new Border {
                Padding = new Thickness(12D, 10D, 12D, 10D),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
                BorderThickness = new Thickness(0D, 0D, 0D, 1D),
                Child = new StackPanel {
                    Spacing = 2D,
                    Children = {
                        new Grid {
                            ColumnDefinitions = new ColumnDefinitions {
                                new ColumnDefinition(1D, GridUnitType.Star),
                                new ColumnDefinition(GridLength.Auto),
                            },
                            Children = {
                                new TextBlock {
                                    [Grid.ColumnProperty] = 0,
                                    [!TextBlock.TextProperty] = new Binding("From"),
                                    FontSize = 12D,
                                    FontWeight = FontWeight.SemiBold,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimary"),
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                },
                                new TextBlock {
                                    [Grid.ColumnProperty] = 1,
                                    [!TextBlock.TextProperty] = new Binding("Received") {
                                        StringFormat = "{0:dd MMM HH:mm}",
                                    },
                                    FontSize = 11D,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                                },
                            },
                        },
                        new TextBlock {
                            [!TextBlock.TextProperty] = new Binding("Subject"),
                            FontSize = 13D,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimary"),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                        new TextBlock {
                            [!TextBlock.TextProperty] = new Binding("Snippet"),
                            FontSize = 11D,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            MaxLines = 1,
                        },
                    },
                },
            };
        }
        
        private static object BuildIdentityItem(IServiceProvider _) {
            return new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 6D,
                Children = {
                    new TextBlock {
                        [!TextBlock.TextProperty] = new Binding("Name"),
                        FontSize = 12D,
                    },
                    new TextBlock {
                        Text = "★",
                        FontSize = 10D,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AccentBlue"),
                        [!Visual.IsVisibleProperty] = new Binding("IsDefault"),
                    },
                },
            };
        }
        
        private static object BuildAttachmentsPanel(IServiceProvider _) {
            return new WrapPanel();
        }
        
        private static object BuildAttachmentItem(IServiceProvider _) {
            return new Border {
                Margin = new Thickness(0D, 0D, 6D, 4D),
                Padding = new Thickness(8D, 3D, 8D, 3D),
                [!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceC"),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
                BorderThickness = new Thickness(1D, 1D, 1D, 1D),
                CornerRadius = new CornerRadius(12D, 12D, 12D, 12D),
                Child = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6D,
                    Children = {
                        new MaterialIcon {
                            Kind = MaterialIconKind.FileDocumentOutline,
                            Width = 11D,
                            Height = 11D,
                        },
                        new TextBlock {
                            [!TextBlock.TextProperty] = new Binding("FileName"),
                            FontSize = 11D,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new Button {
                            Padding = new Thickness(2D, 0D, 2D, 0D),
                            Margin = new Thickness(2D, 0D, 0D, 0D),
                            Background = new ImmutableSolidColorBrush(16777215U),
                            BorderThickness = new Thickness(0D, 0D, 0D, 0D),
                            [!Button.CommandProperty] = new Binding("$parent[ItemsControl].((vm:MailViewModel)DataContext).Composer.RemoveAttachmentCommand") {
                                TypeResolver = ResolveBindingType,
                            },
                            [!Button.CommandParameterProperty] = new Binding(),
                            Content = new MaterialIcon {
                                Kind = MaterialIconKind.Close,
                                Width = 10D,
                                Height = 10D,
                            },
                        },
                    },
                },
            };
        }
        
        private static Type ResolveBindingType(string ns, string name) {
            return name == nameof(MailViewModel) ? typeof(MailViewModel) : typeof(ItemsControl);
        }
    }
}

#pragma warning restore 1591
