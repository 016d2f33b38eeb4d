/*
 * Declares identifier enums for simulator events, variable requests, definitions and system
 * requests.
 */
namespace BRIVENO.SimAtlas.Infrastructure.simconnect
{
    #region SDK specific variables
    /// <summary>
    /// Values are implicit and run from zero (SEC1 = 0 through SIM = 10), so inserting a member
    /// shifts every later value.
    /// </summary>
    public enum EVENTID
    {
        SEC1,
        SEC4,
        HZ6,
        AIRCRAFLOADED,
        CRASHED,
        FRAME,
        PAUSED,
        UNPAUSED,
        SIMSTART,
        SIMSTOP,
        SIM
    }

    internal enum SIMVARREQUEST
    {
        Req1
    }

    internal enum SIMVARDEFINITION
    {
        Def1
    }

    public enum REQUEST_ID
    {
        Dummy = 0
    }
    public enum SYSREQUEST_DEFINITION
    {
        AIRCRAFTCONFIG
    }

    #endregion
}
