using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

public interface IUISettingsService
{
    event EventHandler<UISettingsChangedEventArgs>? SettingsChanged;
    UISettings Current { get; }
    void Save(UISettings settings);
    UISettings Load();
    void Update(UISettings newSettings);
    bool Exists();
}
