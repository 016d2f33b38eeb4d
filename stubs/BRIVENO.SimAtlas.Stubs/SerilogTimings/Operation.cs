// Replacement for the SerilogTimings package, which is not served here: Operation.Time logs how
// long the timed block took, through Serilog, when it is disposed.
using System.Diagnostics;
using Serilog;

namespace SerilogTimings;

public static class Operation
{
    public static IDisposable Time(string messageTemplate, params object?[] args) => new TimedOperation(messageTemplate, args);

    private sealed class TimedOperation(string messageTemplate, object?[] args) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Dispose()
        {
            _stopwatch.Stop();
            Log.Information(messageTemplate + " completed in {Elapsed:0.0} ms", [.. args, _stopwatch.Elapsed.TotalMilliseconds]);
        }
    }
}
