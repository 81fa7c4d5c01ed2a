using CommunityToolkit.Mvvm.ComponentModel;
using Synenia.App.Core.Services.RestApi;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for the REST APIs the agent may call.</summary>
public partial class RestApiSettingsViewModel : ObservableObject
{
    public Task AppendImportedAsync(ImportResult result, bool replaceExisting) => throw new NotImplementedException();
}
