using System;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Services;
using VisualRevitAddin.Core.Threading;

namespace VisualRevitAddin.Ribbon;

/// <summary>
/// Makes a single click on a ribbon dropdown button open its feature. The
/// button's ribbon item has its <see cref="RibbonCommandItem.CommandHandler"/>
/// swapped for a router. The router keeps the original handler's enabled state
/// and calls <c>open</c> with Revit's main window handle.
/// </summary>
internal static class RibbonDropdownClick {
    internal static void Route(
        PushButton button,
        string feature,
        Action<nint> open,
        Microsoft.Extensions.Logging.ILogger logger) {
        var item = RibbonButtonPositionTracker.Find(button);
        var revitHandler = item?.CommandHandler;
        if (revitHandler is null) {
            logger.LogWarning(
                "{Feature} opens through its command; its ribbon item has no handler to route.", feature);
            return;
        }

        // Already routed: a second activation of the same button must not nest
        // a router inside a router.
        if (revitHandler is DirectOpen) {
            return;
        }

        // item is non-null here, since a null item leaves revitHandler null and returns above.
        item!.CommandHandler = new DirectOpen(revitHandler, feature, open, logger);
    }

    private sealed class DirectOpen(
        ICommand revitHandler,
        string feature,
        Action<nint> open,
        Microsoft.Extensions.Logging.ILogger logger) : ICommand {
        /// <summary>
        /// Subscriptions go to the original handler, so the ribbon re-queries CanExecute whenever
        /// Revit's handler reports a change, and the button keeps its enabled state.
        /// </summary>
        public event EventHandler? CanExecuteChanged {
            add => revitHandler.CanExecuteChanged += value;
            remove => revitHandler.CanExecuteChanged -= value;
        }

        public bool CanExecute(object? parameter) => revitHandler.CanExecute(parameter);

        /// <summary>
        /// The click parameter is ignored; failures while opening are logged under "Open
        /// {feature}".
        /// </summary>
        public void Execute(object? parameter) => Host.GetService<RevitHelper>()
            .RunAsync(app => open(app.MainWindowHandle))
            .Observe(logger, $"Open {feature}");
    }
}
