using System;
using Supabase.Gotrue;
using Supabase.Gotrue.Constants;

namespace BRIVENO.SimAtlas.Infrastructure.supabase;

/// <summary>
/// Represents the event arguments for authentication state changed events.
/// </summary>
public class AuthStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the current authentication state.
    /// </summary>
    public AuthState State { get; }

    /// <summary>
    /// Gets the user associated with the authentication state change.
    /// </summary>
    public User? User { get; }

    /// <summary>
    /// Initializes a new instance of the AuthStateChangedEventArgs class.
    /// </summary>
    /// <param name="state">The authentication state.</param>
    /// <param name="user">The user associated with the event.</param>
    public AuthStateChangedEventArgs(AuthState state, User? user)
    {
        // User may be null, so handlers must not assume a signed-in user for every state.
        State = state;
        User = user;
    }
}
