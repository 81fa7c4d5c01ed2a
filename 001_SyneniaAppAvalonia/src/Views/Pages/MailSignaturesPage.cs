using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Mail signatures page; its DataContext is the MailSignaturesViewModel.</summary>
public class MailSignaturesPage : UserControl
{
}
