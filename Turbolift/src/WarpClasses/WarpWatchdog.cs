/*
 * Reports a timeout on the pipe for a command unless its monitoring is cancelled within ten
 * seconds. StartMessageMonitoring cancels any earlier timer for the same command UID, registers a
 * fresh cancellation source, and starts a background thread that waits. If the wait ends
 * uncancelled and the UID is still registered, the thread removes it and sends a "Watchdog
 * tripped" error envelope to the command's sink.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Serilog;

namespace Turbolift.WarpClasses;

public class WarpWatchdog
{
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _messageWatchdog = new();
    private readonly TimeSpan _defaultMessageTpl = TimeSpan.FromSeconds(10);
    private readonly IPipeManager pipeManager;
    private readonly PipeCommand originalMessage;
    private readonly ILogger Log;


    internal WarpWatchdog(PipeCommand message, IPipeManager pipesManager, ILogger log)
    {
        pipeManager = pipesManager;
        originalMessage = message;
        Log = log;
    }

    public void StartMessageMonitoring()
    {
        var cts = new CancellationTokenSource();
        CancellationTokenSource oldCts;

        // Cancelling the old source signals its wait handle, so that thread exits without sending
        // an error.
        if (_messageWatchdog.TryRemove(originalMessage.UID, out oldCts))
        {
            oldCts.Cancel();
        }

        _messageWatchdog[originalMessage.UID] = cts;

        var watchdogThread = new Thread(() =>
            {
                try
                {
                    // WaitOne returns false when ten seconds pass without cancellation.
                    if (!cts.Token.WaitHandle.WaitOne(_defaultMessageTpl))
                    {
                        if (_messageWatchdog.TryRemove(originalMessage.UID, out _))
                        {
                            var commandError = PipeCommand.ErrorEnvelope("Watchdog tripped", originalMessage);
                            pipeManager.SendCommand(originalMessage.Sink, commandError);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"[{Environment.CurrentManagedThreadId}] WarpWatchdog: Watchdog thread error: {ex}");
                    throw;
                }
            })
            { IsBackground = true, Name = "WarpWatchdog" };

        Log.Debug($"[{Environment.CurrentManagedThreadId}] WarpWatchdog: Watchdog initiated with cts {cts.Token.GetHashCode()}");

        watchdogThread.Start();
    }
}
