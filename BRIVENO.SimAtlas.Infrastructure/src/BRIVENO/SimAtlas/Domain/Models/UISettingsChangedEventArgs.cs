namespace BRIVENO.SimAtlas.Domain.Models;

public class UISettingsChangedEventArgs(UISettings settings) : EventArgs
{
    public UISettings Settings { get; } = settings;
}
