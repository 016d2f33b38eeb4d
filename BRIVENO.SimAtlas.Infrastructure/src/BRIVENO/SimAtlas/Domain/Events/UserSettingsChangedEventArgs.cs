using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Domain.Events;

public class UserSettingsChangedEventArgs(UserSettings settings) : EventArgs
{
    public UserSettings Settings { get; } = settings;
}
