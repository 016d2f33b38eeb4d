namespace BRIVENO.SimAtlas.Domain.Models;

public class SessionStateChangedEventArgs(SessionState oldState, SessionState newState) : EventArgs
{
    public SessionState OldState { get; } = oldState;
    public SessionState NewState { get; } = newState;
}
