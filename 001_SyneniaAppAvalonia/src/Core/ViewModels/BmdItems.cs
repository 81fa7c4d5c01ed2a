using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.ViewModels;

/// <summary>A BMD Web ERP connection (the password lives in the OS keychain).</summary>
public sealed class BmdConnection
{
    public string Name { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string Username { get; set; } = "";
    public string? MandantNr { get; set; }
    public bool IsActive { get; set; } = true;
    public string? LastTestStatus { get; set; }
}

/// <summary>The click-path settings of one BMD extractor.</summary>
public sealed class BmdExtractorEditor
{
    public string Key { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Description { get; set; }
    public ObservableCollection<BmdFieldEditor> Fields { get; } = new();
}

/// <summary>One editable field of an extractor.</summary>
public partial class BmdFieldEditor : ObservableObject
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Type { get; set; } = "";
    public string? DefaultPreview { get; set; }
    public string? Description { get; set; }
    [ObservableProperty] private string? _stringValue;
}

/// <summary>A column alias: a BMD column header and the name it maps to.</summary>
public partial class BmdAliasEditor : ObservableObject
{
    [ObservableProperty] private string _header = "";
    [ObservableProperty] private string _alias = "";
}

/// <summary>One sync run in the history.</summary>
public sealed record BmdSyncLog(int Id, string Module, string EntityType, string Status, DateTime StartedAt, int ItemsOk, string? ErrorMessage);
