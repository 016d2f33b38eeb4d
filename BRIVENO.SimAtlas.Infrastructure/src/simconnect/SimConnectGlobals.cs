/*
 * Supplies process-wide SimConnect definition and request IDs from two shared static counters.
 */
namespace BRIVENO.SimAtlas.Infrastructure.simconnect;

public static class SimConnectGlobals
{
    public static uint m_iCurrentSimvar = 1;
    public static uint m_iCurrentRequest = 1;

    public static readonly object svLock = new object();
    public static readonly object rLock = new object();

    public static DEFINE_ID NextDefineID()
    {
        // Interlocked increments before returning, so the first ID handed out is 2 and concurrent
        // callers get distinct values.
        return (DEFINE_ID)Interlocked.Increment(ref m_iCurrentSimvar);
    }

    public static REQUEST_ID NextRequestID()
    {
        return (REQUEST_ID)Interlocked.Increment(ref m_iCurrentRequest);
    }
}
