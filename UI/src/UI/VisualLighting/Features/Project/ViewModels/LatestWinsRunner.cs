using System;
using System.Threading;
using System.Threading.Tasks;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Runs a computation off the UI thread and applies its result on the UI thread, unless a newer run has
/// started (the newer one cancels the older).
/// </summary>
internal sealed class LatestWinsRunner
{
    private CancellationTokenSource _cts;

    public void Cancel() => Interlocked.Exchange(ref _cts, null)?.Cancel();

    public async Task RunAsync<T>(Func<CancellationToken, T> compute, Action<T> apply)
    {
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _cts, cts)?.Cancel();
        T result;
        try
        {
            result = await Task.Run(() => compute(cts.Token), cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (cts.IsCancellationRequested)
            return;
        await UIThread.InvokeAsync(() =>
        {
            if (!cts.IsCancellationRequested)
                apply(result);
        });
    }
}
