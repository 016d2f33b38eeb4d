// Stand-in for the simulator's SimConnect API, which comes with the simulator and can't be had
// here. A SimConnect connects to the SimulatedSimulator of this process: it is refused while no
// simulator runs, receives the open message once a flight is loaded (a caller has set the
// aircraft's state), then the requested variables every frame and the subscribed system events.
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE
{
    INT32 = 1,
    FLOAT64 = 4
}

public enum SIMCONNECT_PERIOD
{
    NEVER,
    ONCE,
    VISUAL_FRAME,
    SIM_FRAME,
    SECOND
}

public class SIMCONNECT_RECV
{
    public uint dwID;
}

public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
{
    public uint dwApplicationVersionMajor;
}

public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
{
    public uint dwException;
}

public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
{
    public uint uEventID;
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
{
    public object[] dwData = [];
}

/// <summary>
/// The simulator the stand-in connects to: whether it runs, its major version (11 for MSFS 2020,
/// 12 for MSFS 2024) and the simulation variables of the user's aircraft.
/// </summary>
public static class SimulatedSimulator
{
    private static readonly Dictionary<string, double> Variables = new(StringComparer.OrdinalIgnoreCase);

    public static bool Running { get; set; }
    public static uint VersionMajor { get; set; } = 11;

    public static bool FlightLoaded
    {
        get { lock (Variables) return Variables.Count > 0; }
    }

    public static void Set(string simVar, double value)
    {
        lock (Variables) Variables[simVar] = value;
    }

    public static double Get(string simVar)
    {
        lock (Variables) return Variables.TryGetValue(simVar, out var value) ? value : 0;
    }

    /// <summary>
    /// The simulator closes: no flight, no variables, no connections.
    /// </summary>
    public static void Stop()
    {
        Running = false;
        lock (Variables) Variables.Clear();
    }
}

public class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;

    public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
    public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
    public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);

    public event RecvOpenEventHandler? OnRecvOpen;
    public event RecvQuitEventHandler? OnRecvQuit;
    public event RecvExceptionEventHandler? OnRecvException;
    public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;
    public event RecvEventEventHandler? OnRecvEvent;

    private readonly Timer _frames;
    private readonly Dictionary<int, List<(string Name, SIMCONNECT_DATATYPE Type)>> _definitions = new();
    private readonly Dictionary<int, Type> _structs = new();
    private readonly List<(int Request, int Definition)> _requests = new();
    private readonly List<uint> _subscribedEvents = new();
    private bool _opened;
    private bool _disposed;

    /// <summary>
    /// Throws COMException when no simulator runs, as the real API does. Signals the event handle
    /// each frame so the caller's message loop calls ReceiveMessage.
    /// </summary>
    public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
    {
        if (!SimulatedSimulator.Running)
        {
            throw new COMException("No simulator is running.", unchecked((int)0x80004005));
        }
        _frames = new Timer(_ => (hEventHandle as EventWaitHandle)?.Set(), null, 0, 50);
    }

    public void SubscribeToSystemEvent(Enum EventID, string SystemEventName) => _subscribedEvents.Add(Convert.ToUInt32(EventID));

    public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
    {
        var id = Convert.ToInt32(DefineID);
        if (!_definitions.TryGetValue(id, out var datums)) _definitions[id] = datums = [];
        datums.Add((DatumName, DatumType));
    }

    public void RegisterDataDefineStruct<T>(Enum dwID) => _structs[Convert.ToInt32(dwID)] = typeof(T);

    public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, uint Flags, uint origin, uint interval, uint limit) =>
        _requests.Add((Convert.ToInt32(RequestID), Convert.ToInt32(DefineID)));

    /// <summary>
    /// Delivers what is due: the quit message once the simulator has closed, the open message once
    /// a flight is loaded, then the subscribed events and the requested data.
    /// </summary>
    public void ReceiveMessage()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SimConnect));
        if (!SimulatedSimulator.Running)
        {
            OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV());
            return;
        }
        if (!SimulatedSimulator.FlightLoaded) return;
        if (!_opened)
        {
            _opened = true;
            OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN { dwApplicationVersionMajor = SimulatedSimulator.VersionMajor });
            return;
        }
        foreach (var eventId in _subscribedEvents.ToList())
        {
            OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = eventId });
        }
        foreach (var (request, definition) in _requests.ToList())
        {
            OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA { dwID = (uint)request, dwData = [ReadStruct(definition)] });
        }
    }

    /// <summary>
    /// Lays out the variables as the simulator sends them, in registration order and at their
    /// registered size, and reads the registered struct from those bytes.
    /// </summary>
    private object ReadStruct(int definition)
    {
        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            foreach (var (name, type) in _definitions[definition])
            {
                var value = SimulatedSimulator.Get(name);
                if (type == SIMCONNECT_DATATYPE.INT32) writer.Write((int)value);
                else writer.Write(value);
            }
        }
        var structType = _structs[definition];
        var bytes = new byte[Math.Max(buffer.Length, Marshal.SizeOf(structType))];
        buffer.ToArray().CopyTo(bytes, 0);
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            return Marshal.PtrToStructure(handle.AddrOfPinnedObject(), structType)!;
        }
        finally
        {
            handle.Free();
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _frames.Dispose();
    }
}
