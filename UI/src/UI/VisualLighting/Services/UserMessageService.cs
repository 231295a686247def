using System;
using System.Threading;
using System.Threading.Tasks;
using UI.VisualLighting.Services.Interfaces;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Services;

/// <summary>The message dialogs, shown in the add-in window's dialog host (made when the window opens).</summary>
public sealed class UserMessageService : IUserMessageService
{
    private readonly Func<IContentDialogService?> _dialogs;

    public UserMessageService(Func<IContentDialogService?> dialogs) => _dialogs = dialogs;

    /// <summary>The user's choice; None when no window is open to show the dialog in.</summary>
    public Task<ContentDialogResult> ShowAsync(ContentDialog dialog) =>
        _dialogs() is { } service ? service.ShowAsync(dialog, CancellationToken.None) : Task.FromResult(ContentDialogResult.None);
}
