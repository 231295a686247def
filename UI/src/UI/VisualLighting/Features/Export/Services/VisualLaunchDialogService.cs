using System;
using System.Threading;
using System.Threading.Tasks;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>
/// The dialog that tells the user Visual® Lighting is opening (it takes 30–40 seconds), shown
/// until the designer connects or the wait runs out.
/// </summary>
public sealed class VisualLaunchDialogService
{
    private readonly Func<IContentDialogService?> _dialogs;
    private readonly Func<bool> _isDesignerConnected;
    private CancellationTokenSource? _open;

    public VisualLaunchDialogService(Func<IContentDialogService?> dialogs, Func<bool> isDesignerConnected)
    {
        _dialogs = dialogs;
        _isDesignerConnected = isDesignerConnected;
    }

    /// <summary>Shows the dialog and waits; false when it was not shown (the designer is already there, or no window is open).</summary>
    public async Task<bool> ShowAndWaitAsync(TimeSpan timeout)
    {
        if (_isDesignerConnected() || _dialogs() is not { } dialogs)
            return false;

        var open = new CancellationTokenSource();
        _open = open;
        var shown = dialogs.ShowAsync(new ContentDialog
        {
            Title = "Opening Visual® Lighting",
            Content = "Visual® Lighting is opening. This usually takes 30–40 seconds.",
            CloseButtonText = "OK",
        }, open.Token);

        var deadline = DateTime.UtcNow + timeout;
        while (!_isDesignerConnected() && !shown.IsCompleted && DateTime.UtcNow < deadline)
            await Task.Delay(250).ConfigureAwait(true);
        return true;
    }

    /// <summary>Closes the dialog when it is still open.</summary>
    public void Close() => _open?.Cancel();
}
