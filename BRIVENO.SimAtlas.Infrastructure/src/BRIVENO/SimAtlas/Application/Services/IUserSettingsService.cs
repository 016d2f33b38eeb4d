using BRIVENO.SimAtlas.Domain.Events;
using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Application.Services;

public interface IUserSettingsService
{
    event EventHandler<UserSettingsChangedEventArgs>? SettingsChanged;
    UserSettings Current { get; }
    void Save(UserSettings settings);
    UserSettings Load();
    void Update(UserSettings newSettings);
    bool Exists();
}
