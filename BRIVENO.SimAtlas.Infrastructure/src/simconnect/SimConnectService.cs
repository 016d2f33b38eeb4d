/*
 * Connects to the flight simulator through SimConnect, keeps that connection alive, and publishes
 * the user aircraft's position and whether the flight counts as valid. The constructor starts a
 * background thread that waits on an AutoResetEvent signalled by the SimConnect instance and calls
 * ReceiveMessage, which runs the OnRecv handlers on that thread. A timer fires at once and then
 * every 20 seconds. It drops the connection when no simulator is running, and creates or replaces
 * it when the connection is missing or an opened one has gone stale. The open handler registers
 * the data definition and the per-frame request, and each data message updates FlightData and
 * ValidFlight. The SimConnect property is read and swapped under _simConnectLock, while
 * _lastHeartbeat is written by event handlers and connection attempts and read by both the timer
 * and the loop to decide when to drop the connection.
 */
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.FlightSimulator.SimConnect;
using System.Runtime.InteropServices;

namespace BRIVENO.SimAtlas.Infrastructure.simconnect;

public class SimConnectService : ISimulatorDataService, IDisposable
{
    private ILogger<SimConnectService> _logger;
    /// <summary>
    /// Window message ID passed to the SimConnect constructor; _hWnd stays IntPtr.Zero, and the
    /// message loop relies on _simConnectEvent being signalled instead.
    /// </summary>
    public const int WM_USER_SIMCONNECT = 0x0413;
    private Thread? _messageLoopThread;
    /// <summary>
    /// Read by the message loop thread and cleared by Dispose on another thread; volatile so the
    /// loop sees the change without a lock.
    /// </summary>
    private volatile bool _running;
    private SimulatorVersion? _connectedSimulator;
    private bool _validFlight = false;
    private Timer? _heartbeatTimer;
    /// <summary>
    /// Guarded by _reconnectLock; it is true while AttemptConnect runs, so an overlapping call
    /// returns at once.
    /// </summary>
    private bool _reconnecting = false;
    private DEFINE_ID _defineID = 0;
    
    /// <summary>
    /// Current connection, or null when disconnected; AttemptConnect and DisposeSimConnect replace
    /// or clear it under _simConnectLock.
    /// </summary>
    public SimConnect? SimConnect { get; private set; } = null;
    /// <summary>
    /// A single instance updated in place by each data message and passed to its Updated callback,
    /// so subscribers always receive the same object.
    /// </summary>
    public FlightData FlightData { get; private set; } = new FlightData();
    public Action<SimulatorVersion?>? ConnectionChanged { get; set; }
    /// <summary>
    /// Null means no open message has been handled on the current connection.
    /// </summary>
    public SimulatorVersion? ConnectedSimulator
    {
        get => _connectedSimulator;
        set
        {
            if (value != _connectedSimulator)
            {
                _connectedSimulator = value;
                // Raised only on a real change, so repeated nulls from DisposeSimConnect fire it
                // once; it runs on whichever thread sets the value: the loop thread on open, or
                // the timer, loop or Dispose caller through DisposeSimConnect.
                ConnectionChanged?.Invoke(value);
            }
        }
    }
    public Action<string>? CurrentAircraftChanged { get; set; }
    public Action<bool>? ValidFlightChanged { get; set; }
    /// <summary>
    /// Raises CurrentAircraftChanged only when the new name differs by ordinal string comparison.
    /// </summary>
    public string CurrentAircraft
    {
        get => _currentAircraft;
        set
        {
            if (value != _currentAircraft)
            {
                _currentAircraft = value;
                CurrentAircraftChanged?.Invoke(value);
            }
        }
    }
    /// <summary>
    /// Recomputed on every data message, but ValidFlightChanged fires only on transitions, not on
    /// each frame.
    /// </summary>
    public bool ValidFlight
    {
        get => _validFlight;
        set
        {
            if (value != _validFlight)
            {
                _validFlight = value;
                ValidFlightChanged?.Invoke(value);
            }
        }
    }
    /// <summary>
    /// Client name given to SimConnect for every connection; it is set once in the constructor.
    /// </summary>
    private string ConnectionName { get; set; }
    private string _currentAircraft = string.Empty;

    private IntPtr _hWnd = IntPtr.Zero;
    /// <summary>
    /// AutoResetEvent, so each wakeup of WaitOne consumes one signal; Dispose disposes it and sets
    /// it to null.
    /// </summary>
    private AutoResetEvent _simConnectEvent = new AutoResetEvent(false);
    
    /// <summary>
    /// UTC time of the last sign of life, set on each received event and on each new connection.
    /// MinValue at start makes any age check fail until one of those happens.
    /// </summary>
    private DateTime _lastHeartbeat = DateTime.MinValue;
    private readonly TimeSpan _reconnectInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Guards only the _reconnecting flag.
    /// </summary>
    private readonly object _reconnectLock = new object();
    /// <summary>
    /// Guards reads and swaps of the SimConnect property against DisposeSimConnect running on
    /// another thread.
    /// </summary>
    private readonly object _simConnectLock = new object();
    /// <summary>
    /// Tells the heartbeat timer whether a simulator process is running; when it reports none, the
    /// connection is torn down rather than retried.
    /// </summary>
    private ISimulatorMonitorService _simulatorMonitorService;

    // Event Handlers

    private void SimConnect_OnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT data)
    {
        try
        {
            // Any received event counts as a heartbeat; the one system event subscribed, in
            // OnRecvOpen, is the 4sec event, so this normally advances every few seconds while the
            // simulator runs.
            _lastHeartbeat = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing SimConnect event");
        }
    }

    /// <summary>
    /// Runs on the message loop thread for each sample from the per-frame request: it copies
    /// position and altitude into FlightData, then derives ValidFlight and notifies subscribers.
    /// </summary>
    private void SimConnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        try
        {
            if (data.dwData == null || data.dwData.Length == 0)
            {
                _logger.LogWarning("SimConnect data array is null or empty");
                return;
            }

            // dwData[0] holds the struct registered with RegisterDataDefineStruct; an unexpected
            // type lands in the InvalidCastException handler below.
            var simData = (DataStruct.BaseDataStruct)data.dwData[0];

            // Validate data before updating
            if (double.IsNaN(simData.altitude_ft) || double.IsInfinity(simData.altitude_ft))
            {
                // A NaN or infinite altitude, or height below, drops the whole sample, so
                // FlightData keeps its previous values and no Updated event fires.
                _logger.LogWarning("Invalid altitude data received: {Altitude}", simData.altitude_ft);
                return;
            }

            if (double.IsNaN(simData.height_ft) || double.IsInfinity(simData.height_ft))
            {
                _logger.LogWarning("Invalid height data received: {Height}", simData.height_ft);
                return;
            }

            // Rounds to one decimal place, e.g. 1234.56 becomes 1234.6; latitude and longitude are
            // stored unrounded.
            simData.altitude_ft = Math.Round(simData.altitude_ft, 1);
            simData.height_ft = Math.Round(simData.height_ft, 1);

            // FlightData is updated before the simulator check below, so position stays current
            // even when ConnectedSimulator is null.
            FlightData.Longitude = simData.longitude;
            FlightData.Latitude = simData.latitude;
            FlightData.Altitude_ft = simData.altitude_ft;
            FlightData.Height_ft = simData.height_ft;

            // ConnectedSimulator is set in OnRecvOpen and cleared by DisposeSimConnect; while it
            // is null, ValidFlight stays unchanged and Updated is not raised.
            if (!ConnectedSimulator.HasValue)
            {
                _logger.LogWarning("ConnectedSimulator is null during data processing, skipping camera validation");
                return;
            }

            // The enum camera value arrives as a double and is truncated to int before
            // classification.
            bool is3D = CameraIn3D(ConnectedSimulator.Value, (int)simData.cameraState);
            // Valid only with a 3D camera and slew off; any non-zero slew value makes the flight
            // invalid.
            ValidFlight = is3D && simData.slewActive == 0;

            // Safely invoke the Updated event with try-catch
            try
            {
                // Subscriber exceptions are caught here so a failing handler does not skip the
                // logging below or reach the message loop.
                FlightData.Updated?.Invoke(FlightData);
            }
            catch (Exception eventEx)
            {
                _logger.LogError(eventEx, "Error invoking FlightData.Updated event");
            }
        }
        catch (InvalidCastException castEx)
        {
            _logger.LogError(castEx, "Error casting SimConnect data to BaseDataStruct");
        }
        catch (IndexOutOfRangeException indexEx)
        {
            _logger.LogError(indexEx, "Error accessing SimConnect data array");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error processing SimConnect object data");
        }
    }

    private void SimConnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
    {
        try
        {
            // Exception codes of 100 or more tear down the connection; lower codes are only
            // logged. After a teardown, the heartbeat timer reconnects on a later tick if the
            // simulator is still running.
            _logger.LogError("SimConnect exception received. ID: {ID}, Exception: {Exception}", data.dwID, data.dwException);

            // For certain critical exceptions, we might need to reset the connection
            if (data.dwException >= 100) // Arbitrary threshold for critical exceptions
            {
                _logger.LogWarning("Critical SimConnect exception detected, disposing connection");
                DisposeSimConnect();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing SimConnect exception event");
        }
    }

    /// <summary>
    /// Drops the connection and clears ConnectedSimulator; the next timer tick decides whether to
    /// reconnect.
    /// </summary>
    private void SimConnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
    {
        try
        {
            _logger.LogDebug("SimConnect quit received");
            DisposeSimConnect();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing SimConnect quit event");
        }
    }

    /// <summary>
    /// Handles the reply to a new connection: it maps the major version to a SimulatorVersion, then
    /// registers the telemetry definition and starts the request. Any failure during setup disposes
    /// the connection so the timer can retry.
    /// </summary>
    private void SimConnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
    {
        try
        {
            SimulatorVersion? simulatorVersion;

            // Only majors 11 and 12 are recognized; e.g. a major of 13 is logged as unsupported
            // and treated as MSFS2020.
            switch (data.dwApplicationVersionMajor)
            {
                case 11:
                    simulatorVersion = SimulatorVersion.MSFS2020;
                    break;
                case 12:
                    simulatorVersion = SimulatorVersion.MSFS2024;
                    break;
                default:
                    simulatorVersion = null;
                    break;
            }

            if (simulatorVersion == null)
            {
                _logger.LogWarning("Unsupported simulator version: {Version}. Connection will be established but some features may not work correctly.", data.dwApplicationVersionMajor);
                // Still connect for basic telemetry even if we don't know the exact version
                simulatorVersion = SimulatorVersion.MSFS2020; // Default to 2020 for camera validation
            }

            // Raises ConnectionChanged before the setup below, so a failed setup raises it a
            // second time with null.
            ConnectedSimulator = simulatorVersion;
            _logger.LogDebug("SimConnect open received for simulator version: {Version}", simulatorVersion);

            // Capture SimConnect reference safely
            var simConnect = SimConnect;
            // The property is read once into a local, because the timer thread can set it to null
            // through DisposeSimConnect during setup.
            if (simConnect == null)
            {
                _logger.LogWarning("SimConnect is null during OnRecvOpen event");
                return;
            }

            // Fields are added in the same order as BaseDataStruct's members, which
            // RegisterDataDefineStruct relies on to map them. Def1 and Req1 are fixed IDs. The
            // request comes last and asks for the user aircraft every simulation frame with an
            // interval of 4, so a sample arrives every fifth frame.
            try
            {
                // Subscribe to SimConnect events.
                simConnect.SubscribeToSystemEvent(EVENTID.SEC1, "4sec");

                _defineID = SimConnectGlobals.NextDefineID();

                // Register data definition just once
                // LLA
                simConnect.AddToDataDefinition(SIMVARDEFINITION.Def1, "PLANE LATITUDE", "Degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0001f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(SIMVARDEFINITION.Def1, "PLANE LONGITUDE", "Degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0001f, SimConnect.SIMCONNECT_UNUSED);
                // Altitude in feet
                simConnect.AddToDataDefinition(SIMVARDEFINITION.Def1, "PLANE ALTITUDE", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 5f, SimConnect.SIMCONNECT_UNUSED);
                // AGL in feet
                simConnect.AddToDataDefinition(SIMVARDEFINITION.Def1, "PLANE ALT ABOVE GROUND MINUS CG", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 5f, SimConnect.SIMCONNECT_UNUSED);
                // Camera state
                simConnect.AddToDataDefinition(SIMVARDEFINITION.Def1, "CAMERA STATE", "Enum", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                // Slew
                simConnect.AddToDataDefinition(SIMVARDEFINITION.Def1, "IS SLEW ACTIVE", "Bool", SIMCONNECT_DATATYPE.FLOAT64, 0.0001f, SimConnect.SIMCONNECT_UNUSED);
                // This defines the managed struct
                simConnect.RegisterDataDefineStruct<DataStruct.BaseDataStruct>(SIMVARDEFINITION.Def1);

                // Request telemetry data.
                simConnect.RequestDataOnSimObject(SIMVARREQUEST.Req1, SIMVARDEFINITION.Def1, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, 0, 0, 4, 0);
            }
            catch (COMException comEx)
            {
                // DisposeSimConnect resets ConnectedSimulator and clears the property, so the
                // timer's next tick makes a new connection and this handler runs again.
                _logger.LogError(comEx, "COM exception during SimConnect setup");
                DisposeSimConnect();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during SimConnect setup");
                DisposeSimConnect();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error processing SimConnect open event");
            DisposeSimConnect();
        }
    }

    // Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="SimConnectService"/> class.
    /// </summary>
    public SimConnectService(ILogger<SimConnectService> logger, ISimulatorMonitorService simulatorMonitorService)
    {
        // Set before the timer starts, because its first tick fires immediately and may create a
        // connection using this name.
        ConnectionName = AppConstants.ApplicationName;

        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _simulatorMonitorService = simulatorMonitorService ?? throw new ArgumentNullException(nameof(simulatorMonitorService));
        
        // The message loop starts before the timer, so a connection made on the first tick already
        // has a thread waiting on its event.
        StartMessageLoop();
        InitializeHeartbeatMonitor();
    }

    /// <summary>
    /// Opens a new client connection and attaches all five handlers. It returns null instead of
    /// throwing, treating a COMException as the simulator not being reachable yet, and it leaves
    /// the SimConnect property for AttemptConnect to swap.
    /// </summary>
    private SimConnect? CreateSimConnectInstance()
    {
        try
        {
            // The instance signals _simConnectEvent when messages are waiting, and the handlers
            // then run inside ReceiveMessage on the loop thread.
            var simconnect = new SimConnect(
                ConnectionName,
                _hWnd,
                WM_USER_SIMCONNECT,
                _simConnectEvent,
                0);

            simconnect.OnRecvOpen += new SimConnect.RecvOpenEventHandler(SimConnect_OnRecvOpen);
            simconnect.OnRecvQuit += new SimConnect.RecvQuitEventHandler(SimConnect_OnRecvQuit);
            simconnect.OnRecvException += new SimConnect.RecvExceptionEventHandler(SimConnect_OnRecvException);
            simconnect.OnRecvSimobjectData += new SimConnect.RecvSimobjectDataEventHandler(SimConnect_OnRecvSimobjectData);
            simconnect.OnRecvEvent += new SimConnect.RecvEventEventHandler(SimConnect_OnRecvEvent);
            _logger.LogDebug("SimConnect instance created and event handlers registered.");

            return simconnect;
        }
        catch (COMException)
        {
            _logger.LogDebug("Could not connect to simulator. It's probably not running or not ready (yet).");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not connect to Simconnect");
            return null;
        }
    }

    /// <summary>
    /// The timer callback runs on a thread-pool thread at once and then every 20 seconds, deciding
    /// each time whether to drop, keep or open the connection.
    /// </summary>
    private void InitializeHeartbeatMonitor()
    {
        _lastHeartbeat = DateTime.MinValue;

        _heartbeatTimer = new Timer(_ =>
        {
            // With no simulator running, the connection is dropped and no connect is tried.
            if (!_simulatorMonitorService.IsSimulatorRunning)
            {
                // Ensure we're disposed if no sim is running
                DisposeSimConnect();
                return;
            }
            // Reconnects when there is no connection, or when an opened connection's last
            // heartbeat is over 25 seconds old; e.g. a heartbeat 26 seconds before the tick
            // disposes and reconnects. A connection still waiting for its open message has a null
            // ConnectedSimulator and is not judged stale here.
            try
            {
                // Proactively check connection health and dispose if stale
                if (SimConnect == null ||
                    (ConnectedSimulator != null && (DateTime.UtcNow - _lastHeartbeat) > TimeSpan.FromSeconds(25)))
                {
                    // If we were connected before, log disconnection
                    if (ConnectedSimulator != null)
                    {
                        // Only a connection that had opened is logged and disposed; a missing one
                        // goes straight to AttemptConnect.
                        _logger.LogWarning("SimConnect heartbeat missed. Last heartbeat: {time}", _lastHeartbeat.ToString("HH:mm:ss"));
                        // Clean up the stale connection
                        DisposeSimConnect();
                    }

                    // Attempt a reconnect
                    AttemptConnect();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in heartbeat monitor: " + ex.Message);
            }
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// Creates a fresh connection and swaps it in, disposing any previous one; the _reconnecting
    /// flag makes a concurrent second call return without doing anything.
    /// </summary>
    private void AttemptConnect()
    {
        // Prevent concurrent reconnect attempts
        lock (_reconnectLock)
        {
            if (_reconnecting)
            {
                return;
            }

            _reconnecting = true;
        }

        try
        {
            bool isReconnecting;
            lock (_simConnectLock)
            {
                // Used only to word the log message below.
                isReconnecting = SimConnect != null;
            }

            _logger.LogDebug("{Operation} to SimConnect...", isReconnecting ? "Reconnecting" : "Connecting");

            // Created outside _simConnectLock, so the message loop and DisposeSimConnect are not
            // blocked while the constructor contacts the simulator.
            var newInstance = CreateSimConnectInstance();

            // Atomically dispose old instance and assign new one
            lock (_simConnectLock)
            {
                // The old instance is disposed and replaced in one locked step, so the property
                // never holds an instance after it has been disposed here.
                if (SimConnect != null)
                {
                    try
                    {
                        SimConnect.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error disposing old SimConnect during reconnection");
                    }
                }

                // May be null when creation failed; the next timer tick then retries.
                SimConnect = newInstance;
            }

            if (newInstance != null)
            {
                // Resetting the heartbeat gives the new connection a full 30 seconds before the
                // message loop's health check counts it as dead.
                _lastHeartbeat = DateTime.UtcNow; // Initialize heartbeat time
                _logger.LogDebug("SimConnect connection initialized. Waiting for open event...");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during connection attempt");
        }
        finally
        {
            lock (_reconnectLock)
            {
                // Cleared in finally, so a failed attempt does not block later ones.
                _reconnecting = false;
            }
        }
    }

    /// <summary>
    /// Starts the single background thread that pumps SimConnect messages; a second call while
    /// _running is set returns at once.
    /// </summary>
    private void StartMessageLoop()
    {
        if (_running)
        {
            return;
        }

        _running = true;
        _messageLoopThread = new Thread(() =>
        {
            _logger.LogDebug("SimConnect message loop thread started.");

            while (_running)
            {
                // WaitOne times out after one second, so the loop rechecks _running and runs the
                // idle health check even when no messages arrive.
                try
                {
                    // Wait for SimConnect events with timeout
                    if (_simConnectEvent.WaitOne(1000))
                    {
                        // Capture reference under lock to avoid race
                        SimConnect? currentSimConnect;
                        // Copied under the lock and used outside it, so the lock is not held while
                        // ReceiveMessage runs the handlers.
                        lock (_simConnectLock)
                        {
                            currentSimConnect = SimConnect;
                        }

                        // _running is checked again because Dispose clears it and then sets the
                        // event to wake this thread.
                        if (_running && currentSimConnect != null)
                        {
                            // Check connection health before processing
                            if (!IsConnectionHealthy(currentSimConnect))
                            {
                                // Health depends only on heartbeat age; an unhealthy connection is
                                // disposed without reading the pending message, and the timer
                                // reconnects later.
                                _logger.LogWarning("SimConnect connection appears unhealthy, disposing");
                                DisposeSimConnect();
                                continue;
                            }

                            try
                            {
                                // Dispatches the queued messages to the OnRecv handlers on this
                                // thread; any exception here drops the connection.
                                currentSimConnect.ReceiveMessage();
                            }
                            catch (COMException comEx)
                            {
                                _logger.LogWarning(comEx, "SimConnect COM exception. Disposing connection.");
                                DisposeSimConnect();
                            }
                            catch (ObjectDisposedException)
                            {
                                _logger.LogDebug("SimConnect was disposed while processing messages.");
                                DisposeSimConnect();
                            }
                            catch (InvalidOperationException invEx)
                            {
                                _logger.LogWarning(invEx, "SimConnect invalid operation. Disposing connection.");
                                DisposeSimConnect();
                            }
                            catch (ExternalException extEx)
                            {
                                _logger.LogError(extEx, "External exception in SimConnect. Disposing connection.");
                                DisposeSimConnect();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Unexpected error receiving SimConnect message. Disposing connection.");
                                DisposeSimConnect();
                            }
                        }
                    }
                    else if (_running)
                    {
                        // Periodic health check if no messages received
                        PerformPeriodicHealthCheck();
                    }
                }
                catch (ObjectDisposedException)
                {
                    // AutoResetEvent disposed, exit loop
                    _logger.LogDebug("Message loop exiting: AutoResetEvent disposed");
                    // Ends the thread when WaitOne is called on an event that has already been
                    // disposed.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Critical error in message loop");
                    // Add small delay to prevent tight error loop
                    try
                    {
                        // Pauses one second after an unexpected error so a repeating failure does
                        // not spin the thread.
                        Thread.Sleep(1000);
                    }
                    catch (ThreadInterruptedException)
                    {
                        _logger.LogDebug("Message loop thread interrupted during error recovery sleep");
                        break;
                    }
                }
            }
            _logger.LogDebug("SimConnect message loop thread stopped.");
        });
        // Background thread, so it does not keep the process alive if Dispose is never called.
        _messageLoopThread.IsBackground = true;
        _messageLoopThread.Start();
    }

    /// <summary>
    /// Clears ConnectedSimulator and disposes and nulls the connection under _simConnectLock, so
    /// ConnectionChanged subscribers run while that lock is held. Repeated calls raise
    /// ConnectionChanged only once and find SimConnect already null.
    /// </summary>
    public void DisposeSimConnect()
    {
        lock (_simConnectLock)
        {
            ConnectedSimulator = null;
            
            if (SimConnect != null) 
            { 
                try
                {
                    // Errors from Dispose are logged, and the property is still cleared.
                    SimConnect.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error disposing SimConnect");
                }
                SimConnect = null;
            } 
        }
    }
    
    /// <summary>
    /// Tears down in order: the timer first, so no tick can reconnect, then the connection, and
    /// then the message loop thread and its event.
    /// </summary>
    public void Dispose()
    {
        // Stop the heartbeat timer, waiting for a tick already running, so it cannot connect after
        // the teardown below
        using (var tickDone = new ManualResetEvent(false))
            if (_heartbeatTimer?.Dispose(tickDone) == true) tickDone.WaitOne();
        _heartbeatTimer = null;
        
        // Dispose SimConnect
        DisposeSimConnect();
        
        // Stop the message loop
        _running = false;
        // Wakes the loop from WaitOne at once, so it sees _running as false instead of waiting out
        // the one-second timeout.
        _simConnectEvent?.Set();
        if (_messageLoopThread != null && _messageLoopThread.IsAlive) 
        { 
            // Waits at most one second; since the thread is a background thread, one still running
            // then does not block process exit.
            _messageLoopThread.Join(1000); _messageLoopThread = null; 
        }
        _simConnectEvent?.Dispose();
        _simConnectEvent = null;
        
        ConnectedSimulator = null;
    }

    /// <summary>
    /// Judges a connection only by heartbeat age and never queries SimConnect itself; a null
    /// instance or a heartbeat over 30 seconds old is unhealthy, e.g. one 31 seconds ago returns
    /// false.
    /// </summary>
    private bool IsConnectionHealthy(SimConnect? simConnect)
    {
        try
        {
            if (simConnect == null)
            {
                return false;
            }

            // Check if we've received recent heartbeats
            var timeSinceLastHeartbeat = DateTime.UtcNow - _lastHeartbeat;
            
            // Allow up to 30 seconds without heartbeat before considering unhealthy
            if (timeSinceLastHeartbeat > TimeSpan.FromSeconds(30))
            {
                _logger.LogDebug("Connection health check failed: No heartbeat for {Seconds} seconds", timeSinceLastHeartbeat.TotalSeconds);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Exception during connection health check");
            return false;
        }
    }

    /// <summary>
    /// Runs on the loop thread after each one-second wait without a signal, so a silent connection
    /// is still dropped once its heartbeat is over 30 seconds old.
    /// </summary>
    private void PerformPeriodicHealthCheck()
    {
        try
        {
            // Capture reference under lock
            SimConnect? currentSimConnect;
            lock (_simConnectLock)
            {
                currentSimConnect = SimConnect;
            }

            // Only perform health check if we think we're connected
            if (currentSimConnect != null && !IsConnectionHealthy(currentSimConnect))
            {
                _logger.LogInformation("Periodic health check failed, disposing connection");
                DisposeSimConnect();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during periodic health check");
        }
    }

    /// <summary>
    /// Classifies the CAMERA STATE value: 0 is not 3D, and 1 to 9, 16 and 19 are. Other values from
    /// 10 to 28 are not, 32 is not, and 29 to 31 and anything above 32 are. Negative values match
    /// the &lt;= 9 arm and count as 3D.
    /// </summary>
    private static bool CameraIn3D(SimulatorVersion fsVersion, int cameraValue)
    {
        return cameraValue switch
        {
            0 => false,
            <= 9 => true,
            16 => true,
            19 => true,
            < 29 => false,
            32 => false,
            _ => true,
        };
    }

}
