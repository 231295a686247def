using System.Diagnostics;
using Serilog;

namespace WarpBridge;

/// <summary>
/// Internal process monitoring utility
/// Provides process lifecycle monitoring for external processes
/// </summary>
internal class ProcessMonitor : IProcessMonitor
{
    private Process _process;
    public event EventHandler ProcessExited; // Fired when the process exits.
    public bool IsRunning
    {
        get
        {
            // Return true if the process is not null and has not exited.
            bool processIsRunning = false; // Default to false

            try
            {
                // HasExited throws for a process that was never started or whose handle is
                // unavailable; any such failure reports not running.
                processIsRunning = !_process.HasExited;
            }
            catch (Exception ex)
            {
                Log.Warning(
                    $"[{Environment.CurrentManagedThreadId}] ProcessMonitor: Error checking process {_processDescription} status: {ex.Message}");
            }

            return processIsRunning;
        }
    }

    private string _processDescription = string.Empty;

    public ProcessMonitor(Process process, string processDescription = "Unknown")
    {
        _process = process;

        try
        {
            // Reading Id can throw for the same reasons, so the description falls back to the bare
            // text.
            _processDescription = $"{processDescription}:{_process.Id}";
        }
        catch (Exception e)
        {
            _processDescription = processDescription;
            Log.Warning(
                $"[{Environment.CurrentManagedThreadId}] ProcessMonitor: Error accessing process Id for {_processDescription}: {e.Message}");
        }


        // Monitoring is wired only if the process is still alive here; if it already ended,
        // ProcessExited is never raised, so callers should also check IsRunning.
        if (IsRunning)
            try
            {
                // Exited is raised only when EnableRaisingEvents is true; a process ending between
                // the check and this line may still fire it immediately.
                _process.EnableRaisingEvents = true; // Enable the Exited event.
                _process.Exited += Process_Exited; // Subscribe to the Exited event.


                Log.Debug(
                    $"[{Environment.CurrentManagedThreadId}] ProcessMonitor: Process {_processDescription} monitoring started.");
            }
            catch (Exception e)
            {
                Log.Warning(
                    $"[{Environment.CurrentManagedThreadId}] ProcessMonitor: Error setting up process monitoring for {_processDescription}: {e.Message}");
            }
        else
            Log.Warning(
                $"[{Environment.CurrentManagedThreadId}] ProcessMonitor: Process {_processDescription} exited before monitoring started.");
    }

    private void Process_Exited(object sender, EventArgs e)
    {
        // Raise the ProcessExited event when the process exits.
        ProcessExited?.Invoke(this, e);
    }
}
