/*
 * Backs a toolbox page that drives a bridge process and its viewer and designer clients from
 * inside Revit, and moves Warp documents between them and the open model. Work needing the Revit
 * API runs later: a command stores a closure in _pendingExternalAction or
 * _pendingWarpRevitDocFunc, then raises an external event that runs it. The BridgeManager is
 * created on demand or adopted from BridgeManagerService, and its ConnectionChanged events drive
 * status text, colors and labels. When a client connects, the exported WarpRevitDocument is sent
 * to it once, tracked by send flags that are cleared when the client or bridge goes away.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Nice3point.Revit.Toolkit;
using Nice3point.Revit.Toolkit.External;
using Nice3point.Revit.Toolkit.External.Handlers;
using Revit.Utilities.Revit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Turbolift;
using Turbolift.WarpClasses;
using VisualRevitAddin.Core.Logging;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows;
using Warp;
using Warp.BridgeCore.Models;
using Warp.Export;
using Warp.Import;
using System.Windows.Media;

namespace UI.VisualLighting.Features.WarpBridgeManager
{
    /// <summary>
    /// Toolbox page mirroring the Bridge Manager dialog.
    /// </summary>
    public sealed partial class WarpBridgeManagerViewModel : ObservableObject, IRequiresExternalEventInit
    {
        private readonly IAppearanceService _appearanceService;
        private readonly BridgeManagerService _bridgeService;
        /// <summary>
        /// Passed to the view-data RPC handler as RaiseAsync; it yields the view-dependent elements
        /// that answer a GetRevitViewData request.
        /// </summary>
        private readonly AsyncEventHandler<
            List<WarpViewDependentElement>
        >
            viewDataHandler = new();

        [ObservableProperty]
        private ObservableLogger? _logger;

        [ObservableProperty]
        private string _projectName = string.Empty;

        [ObservableProperty]
        private string? _title;

        [ObservableProperty]
        private string? _bridgeStatusText;

        [ObservableProperty]
        private string? _bridgeButtonText;

        [ObservableProperty]
        private Brush? _bridgeStatusColor;

        [ObservableProperty]
        private string? _viewerStatusText;

        [ObservableProperty]
        private string? _viewerButtonText;

        [ObservableProperty]
        private Brush? _viewerStatusColor;

        [ObservableProperty]
        private string? _designerStatusText;

        [ObservableProperty]
        private string? _designerButtonText;

        [ObservableProperty]
        private Brush? _designerStatusColor;

        /// <summary>
        /// Null until a command creates it or SyncFromSharedBridge adopts the service's instance,
        /// and set back to null when the bridge is closed. The event handlers only act on events
        /// whose sender is this exact instance.
        /// </summary>
        [ObservableProperty]
        private BridgeManager? _bridgeManager;

        [ObservableProperty]
        private bool _isBridgeConnected;

        /// <summary>
        /// True once the current WarpRevitDocument has reached the viewer through this bridge;
        /// Viewer_PropertyChanged skips its automatic send while it is set. Cleared on viewer
        /// disconnect, bridge close and failed sends, so the next connection sends again.
        /// </summary>
        [ObservableProperty]
        private bool _sendToViewerYet;

        [ObservableProperty]
        private bool _sendToDesignerYet;

        /// <summary>
        /// Recipient for SendMessage, passed along with SendMessageText.
        /// </summary>
        [ObservableProperty]
        private WarpComponent _sendMessageTarget;

        [ObservableProperty]
        private string? _sendMessageText;

        /// <summary>
        /// WarpDocument_PropertyChanged replaces this prompt with element counts once a document
        /// exists.
        /// </summary>
        [ObservableProperty]
        private string _warpDocumentStatus = "Export document from Revit";

        [RelayCommand]
        private void SendMessage()
        {
            // Without a manager the message is dropped; unlike the open/close commands, this one
            // creates no manager.
            if (BridgeManager == null) return;

            BridgeManager.SendMessage(SendMessageText, SendMessageTarget);
        }

        [RelayCommand]
        private void BridgeOpenClose()
        {
            Logger?.LogInformation("BridgeOpenClose Command");

            // Captured before EnsureBridgeManager, because that call makes BridgeManager non-null;
            // it tells a freshly created manager apart from an existing disconnected one.
            bool wasWaiting = BridgeManager == null;
            EnsureBridgeManager();

            // Closing path: handlers come off before the service closes the manager, then all send
            // state is reset and RefreshUI paints the null-manager state. A manager created just
            // now and not yet connected falls through both branches; only an existing disconnected
            // manager is asked to reconnect.
            if (BridgeManager.IsBridgeConnected)
            {
                DetachBridgeManagerHandlers(BridgeManager);
                _bridgeService.CloseBridgeManager();
                BridgeManager = null;
                SendToViewerYet = false;
                SendToDesignerYet = false;
                _sendToViewerInFlight = false;
                _sendToDesignerInFlight = false;
                RefreshUI();
            }
            else if (!wasWaiting)
            {
                BridgeManager.ReconnectBridge();
            }
        }

        [RelayCommand]
        private void ViewerOpenClose()
        {
            Logger?.LogInformation("ViewerOpenClose Command");

            EnsureBridgeManager();

            // Closing the viewer clears its send flags at once, without waiting for the disconnect
            // event, so a reopen triggers a fresh document send.
            if (BridgeManager.IsViewerConnected)
            {
                BridgeManager.SendCommand(
                    WarpCommand.CLOSEAPP,
                    WarpComponent.VIEWER
                );
                SendToViewerYet = false;
                _sendToViewerInFlight = false;
            }
            else
            {
                OpenComponentWhenDocumentReady(WarpComponent.VIEWER);
            }
        }

        [RelayCommand]
        private void DesignerOpenClose()
        {
            Logger?.LogInformation("DesignerOpenClose Command");

            EnsureBridgeManager();

            if (BridgeManager.IsDesignerConnected)
            {
                BridgeManager.SendCommand(
                    WarpCommand.CLOSEAPP,
                    WarpComponent.DESIGNER
                );
                SendToDesignerYet = false;
                _sendToDesignerInFlight = false;
            }
            else
            {
                OpenComponentWhenDocumentReady(WarpComponent.DESIGNER);
            }
        }

        /// <summary>
        /// Both callers run EnsureBridgeManager first. With a document already exported, the open
        /// command goes out at once; otherwise export and open are deferred together into one
        /// external-event closure. The document itself is not sent here: it goes out from
        /// Viewer_PropertyChanged or Designer_PropertyChanged once ConnectionChanged reports the
        /// client connected.
        /// </summary>
        private void OpenComponentWhenDocumentReady(WarpComponent target)
        {
            if (WarpRevitDocument != null)
            {
                BridgeManager.SendOpenCommand(
                    target,
                    _appearanceService.IsConsoleVisible
                );
                return;
            }

            // The closure replaces any action still waiting in the single _pendingExternalAction
            // slot; whatever is stored when the event runs is what executes.
            _pendingExternalAction = (app) =>
            {
                EnsureWarpDocumentFromRevit();
                BridgeManager.SendOpenCommand(
                    target,
                    _appearanceService.IsConsoleVisible
                );
            };

            ExternalHandler.Raise();
        }

        /// <summary>
        /// Exports at most once and reuses a cached WarpRevitDocument. Every caller in this class
        /// invokes it from inside an external-event closure.
        /// </summary>
        private void EnsureWarpDocumentFromRevit()
        {
            if (WarpRevitDocument != null) return;

            Logger?.LogInformation("GetWarpDocument Command");

            WarpRevitDocument = Exporter.GetWarpDocument();

            Logger?.LogInformation("GetWarpDocument Completed");
        }

        [RelayCommand]
        private void BridgePing()
        {
            Logger?.LogInformation("BridgePing Command");

            if (BridgeManager == null) return;

            BridgeManager.Ping(WarpComponent.BRIDGE);
        }

        /// <summary>
        /// Sets the idle UI state before any bridge exists: all three components show Disconnected
        /// in dark red with Open labels. ProjectName is read once from the active document and
        /// falls back to an empty string when there is no document or project information.
        /// </summary>
        public WarpBridgeManagerViewModel(ObservableLogger logger, BridgeManagerService bridgeService, IAppearanceService appearanceService)
        {
            Title = "Bridge Manager (Internal)";
            _appearanceService = appearanceService;
            _bridgeService = bridgeService;

            Logger = logger;
            Logger?.LogInformation("Init WarpBridgeManagerViewModel");

            ProjectName = RevitContext.ActiveDocument?.ProjectInformation?.Name ?? string.Empty;

            // Each event reads its delegate field only when it runs, so commands can swap the
            // closure before raising. The async event's delegate is null-forgiven, so
            // GetWarpDocumentExternalEvent assigns _pendingWarpRevitDocFunc before raising it.
            ExternalHandler = new Nice3point.Revit.Toolkit.External.ExternalEvent(app => _pendingExternalAction?.Invoke(app));
            WarpRevitDocumentAsync = new AsyncRequestExternalEvent<WarpRevitDocument>(app => _pendingWarpRevitDocFunc!(app));

            BridgeButtonText = "Open Bridge";
            BridgeStatusText = "Disconnected";
            BridgeStatusColor = new SolidColorBrush(System.Windows.Media.Colors.DarkRed);

            ViewerButtonText = "Open Viewer";
            ViewerStatusText = "Disconnected";
            ViewerStatusColor = new SolidColorBrush(System.Windows.Media.Colors.DarkRed);

            DesignerButtonText = "Open Designer";
            DesignerStatusText = "Disconnected";
            DesignerStatusColor = new SolidColorBrush(System.Windows.Media.Colors.DarkRed);

            // Shows element counts right away if a WarpRevitDocument is already set, otherwise the
            // export prompt.
            WarpDocument_PropertyChanged();
        }

        /// <summary>
        /// Each GetRevitViewData request is answered by RevitViewDataRpcHandler, which receives
        /// viewDataHandler.RaiseAsync to collect the view data and tags its log lines with BRIDGE
        /// MANAGER.
        /// </summary>
        private void RegisterBridgeRpcHandlers(BridgeManager bridge)
        {
            bridge.RegisterRpcHandler<GetRevitViewDataRequest, RevitViewDataResponse>(
                "VisualLighting.GetRevitViewData",
                RpcMethods.GetRevitViewData,
                request => RevitViewDataRpcHandler.HandleAsync(
                    request,
                    viewDataHandler.RaiseAsync,
                    Logger,
                    "BRIDGE MANAGER"
                )
            );
        }

        /// <summary>
        /// Returns early when a manager exists, so RPC and event handlers are registered once per
        /// created instance. The service is asked for a session-mode manager created immediately
        /// rather than deferred, with callbacks routed through the dispatcher from
        /// UIThread.GetBridgeCallbackDispatcher.
        /// </summary>
        private void EnsureBridgeManager()
        {
            if (BridgeManager != null) return;

            Logger?.LogInformation("Creating BridgeManager on demand");

            BridgeManager = _bridgeService.EnsureBridgeManager(
                _appearanceService.IsConsoleVisible,
                UIThread.GetBridgeCallbackDispatcher(),
                deferManagerCreationUntilRequired: false,
                startupMode: BridgeStartupMode.Session
            );

            RegisterBridgeRpcHandlers(BridgeManager);
            AttachBridgeManagerHandlers(BridgeManager);
        }

        /// <summary>
        /// Runs when the page closes. A designer document still held by the bridge is queued for
        /// import before the bridge is closed; the queued closure holds the document itself, so the
        /// import still runs after BridgeManager is set to null here.
        /// </summary>
        [RelayCommand]
        private void Closing()
        {
            Logger?.LogInformation("On Closing Command");

            if (BridgeManager == null)
            {
                return;
            }

            if (BridgeManager.DesignerDocument != null)
            {
                Logger?.LogInformation("Importing Designer Document");

                ImportDesignerDocumentExternalEvent();
            }

            Logger?.LogInformation("Closing Bridge");

            DetachBridgeManagerHandlers(BridgeManager);
            _bridgeService.CloseBridgeManager();
            BridgeManager = null;
        }

        /// <summary>
        /// Reads the designer document from the current manager and hands it to
        /// QueueImportDesignerDocument; a null manager or null document only logs a warning.
        /// </summary>
        private void ImportDesignerDocumentExternalEvent()
        {
            var document = BridgeManager?.DesignerDocument;
            if (document == null)
            {
                Logger?.LogWarning("ImportDesignerDocument skipped: DesignerDocument is null.");
                return;
            }

            QueueImportDesignerDocument(document);
        }

        /// <summary>
        /// Queues an import of the given designer document into the active Revit model. The closure
        /// exports the model first if no WarpRevitDocument exists yet, because the target view
        /// comes from that export's CurrentViewId.
        /// </summary>
        private void QueueImportDesignerDocument(WarpDesignerDocument designerDocument)
        {
            if (designerDocument == null)
            {
                Logger?.LogWarning("ImportDesignerDocument skipped: designer document is null.");
                return;
            }

            _pendingExternalAction = (application) =>
            {
                var doc = application.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    Logger?.LogWarning("ImportDesignerDocument skipped: active Revit document is null.");
                    return;
                }

                if (WarpRevitDocument == null)
                {
                    WarpRevitDocument = Exporter.GetWarpDocument();
                }

                // The stored id is converted with RevitIdHelper.FromLong; if that element is
                // missing or is not a View, the import falls back to RevitContext.ActiveView.
                var viewId = RevitIdHelper.FromLong(
                    WarpRevitDocument!.CurrentViewId
                );
                var view = doc.GetElement(viewId) as View
                    ?? RevitContext.ActiveView;

                // Import errors are logged and not rethrown, so a failed import does not escape
                // the external event.
                try
                {
                    Importer.ImportDesignerDocument(
                        doc,
                        view,
                        designerDocument,
                        deleteUnmatchedWarpId: false,
                        replaceViaFamilyRepo: true
                    );
                }
                catch (Exception ex)
                {
                    Logger?.LogError(
                        ex,
                        "ImportDesignerDocument failed; no changes were applied. " +
                        "The design was saved for recovery. Please contact support.");
                }
            };

            ExternalHandler.Raise();
        }

        /// <summary>
        /// ProjectName is read when the closure runs, not when the command fires, so the value
        /// saved is the one present when Revit processes the event. The write goes through
        /// RevitTransaction.Run because Revit only allows model changes inside a transaction.
        /// </summary>
        [RelayCommand]
        private void SaveProjectName()
        {
            _pendingExternalAction = (application) =>
            {
                var doc = application.ActiveUIDocument.Document;
                RevitTransaction.Run(doc, "Save project name", () => 
                    doc.ProjectInformation.Name = ProjectName, Logger);
            };

            ExternalHandler.Raise();
        }

        /// <summary>
        /// Always re-exports, replacing any cached WarpRevitDocument, then writes its serialized
        /// bytes to the chosen file. The save dialog runs first, on the UI thread; cancelling it
        /// leaves the external event unraised. With AddExtension and DefaultExt set, a name typed
        /// as model is saved as model.rwarp.
        /// </summary>
        [RelayCommand]
        private void GetWarpDocument()
        {
            Logger?.LogInformation("GetWarpDocument Command");

            var sfd = new SaveFileDialog
            {
                Title = "Export WarpRevitDocument",
                Filter = "WarpRevitDocument (*.rwarp)|*.rwarp",
                InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
                DefaultExt = "rwarp",
                AddExtension = true,
            };

            if (sfd.ShowDialog() != true) return;

            var outputPath = sfd.FileName;

            _pendingExternalAction = (application) =>
            {
                var sw = Stopwatch.StartNew();

                WarpRevitDocument = Exporter.GetWarpDocument();
                // File.WriteAllBytes overwrites any existing file at this path.
                File.WriteAllBytes(outputPath, WarpRevitDocument.Serialize());

                sw.Stop();
                // Elapsed seconds are formatted with one decimal, so 2.345 s is logged as 2.3.
                Logger?.LogInformation(
                    "GetWarpDocument completed in {ElapsedSeconds:F1}s; saved to {Path}",
                    sw.Elapsed.TotalSeconds,
                    outputPath);

                // Called inside the closure, so the counts reflect the export that just finished.
                WarpDocument_PropertyChanged();
            };

            ExternalHandler.Raise();
        }

        /// <summary>
        /// Awaitable variant: the export runs through the async request event and its result comes
        /// back here, so WarpDocument_PropertyChanged sees the finished document. The delegate must
        /// be assigned before RaiseAsync, since the event reads it when it runs.
        /// </summary>
        [RelayCommand]
        private async Task GetWarpDocumentExternalEvent()
        {
            _pendingWarpRevitDocFunc = (application) =>
            {
                Logger?.LogInformation("GetWarpDocument ExternalEvent Command");
                var result = Exporter.GetWarpDocument();
                Logger?.LogInformation("GetWarpDocument ExternalEvent Completed");
                return result;
            };

            WarpRevitDocument = await WarpRevitDocumentAsync.RaiseAsync();

            WarpDocument_PropertyChanged();
        }

        /// <summary>
        /// Loads a designer document from a user-chosen .dwarp file and queues it for import, the
        /// same path Closing uses for a document received from the bridge. A read or deserialize
        /// failure is logged and nothing is queued.
        /// </summary>
        [RelayCommand]
        private void ImportWarpDesignerDocument()
        {
            Logger?.LogInformation("ImportWarpDesignerDocument: selecting .dwarp file");

            var ofd = new OpenFileDialog
            {
                Title = "Import WarpDesignerDocument",
                Filter = "WarpDesignerDocument (*.dwarp)|*.dwarp|All files (*.*)|*.*",
                InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
            };

            if (ofd.ShowDialog() != true) return;

            WarpDesignerDocument designerDocument;
            try
            {
                designerDocument = WarpDesignerDocument.Deserialize(File.ReadAllBytes(ofd.FileName));
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Failed to read or deserialize .dwarp file: {Path}", ofd.FileName);
                return;
            }

            Logger?.LogInformation("Importing Designer Document from file: {Path}", ofd.FileName);

            QueueImportDesignerDocument(designerDocument);
        }

        [RelayCommand]
        private void WriteViewerInput()
        {
            // The folder dialog opens inside the closure after the export, so cancelling it still
            // leaves the document exported and cached.
            _pendingExternalAction = (application) =>
            {
                Logger?.LogInformation("WriteViewerInput Command");

                EnsureWarpDocumentFromRevit();

                var folder = SelectFolder("Select Viewer Input Folder");
                if (folder == null) return;

                // FileMode.Create replaces any existing RevitInput.bin. Writing a byte array
                // through BinaryWriter emits the raw bytes with no length prefix, and the Unicode
                // encoding only affects string writes; disposing the writer also closes the stream
                // because leaveOpen is false.
                using (var fileStream = File.Open(Path.Combine(folder, "RevitInput.bin"), FileMode.Create))
                using (var binaryWriter = new BinaryWriter(fileStream, System.Text.Encoding.Unicode, false))
                {
                    binaryWriter.Write(WarpRevitDocument!.Serialize());

                    Logger?.LogInformation("Viewer Input File Written");
                }
            };

            ExternalHandler.Raise();
        }

        [RelayCommand]
        private void WriteEngineInput()
        {
            // Nothing is written locally here: the folder goes to the bridge with
            // SendSetDirectoryCommand, and then the document is sent to the BRIDGE component, in
            // that order. The null-manager check comes after the export and the dialog, so without
            // a bridge those steps still run before the action stops with a warning.
            _pendingExternalAction = (application) =>
            {
                Logger?.LogInformation("WriteEngineInput Command");

                EnsureWarpDocumentFromRevit();

                var folder = SelectFolder("Select Engine Input Folder");
                if (folder == null) return;

                if (BridgeManager == null)
                {
                    Logger?.LogWarning("WriteEngineInput skipped: BridgeManager is null.");
                    return;
                }

                BridgeManager.SendSetDirectoryCommand(folder);
                BridgeManager.SendWarpDocument(WarpComponent.BRIDGE, WarpRevitDocument!);

                Logger?.LogInformation("Engine Input File Written");
            };

            ExternalHandler.Raise();
        }

        /// <summary>
        /// Returns null when the dialog is cancelled or the selected path does not exist, and both
        /// callers then stop without writing.
        /// </summary>
        private static string? SelectFolder(string title)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = title;
            var result = dialog.ShowDialog();

            if (result != System.Windows.Forms.DialogResult.OK || !Directory.Exists(dialog.SelectedPath)) return null;

            return dialog.SelectedPath;
        }

        #region XAML bindings

        /// <summary>
        /// Fixed labels for the XAML view; being constant, they raise no change notifications.
        /// </summary>
        public string WarpDocumentSectionTitle => "Warp Document";
        public string WarpRevitDocLabel => "WarpRevitDocument";

        public string ImportDesignerDocLabel => "WarpDesignerDocument";
        public string ImportDesignerDocDescription => "Import document from Designer";
        public string WriteEngineInputLabel => "Write Engine Input File";
        public string WriteEngineInputDescription => "Save engine input to file";
        public string WriteViewerInputLabel => "Write Viewer Input File";
        public string WriteViewerInputDescription => "Save viewer input to file";

        public string BridgeSectionTitle => "Bridge";
        public string BridgeCardTitle => "Bridge";
        public string MessagePlaceholder => "Enter message...";
        public string ViewerLabel => "Viewer";
        public string DesignerLabel => "Designer";
        public string BridgeClientsSectionTitle => "Bridge Clients";
        public string SendButtonText => "Send";
        public string PingButtonText => "Ping";

        #endregion

        #region BridgeManagerForm replacements

        /// <summary>
        /// Paired with DetachBridgeManagerHandlers; each place that clears or replaces
        /// BridgeManager detaches from the old instance first, so handlers are never attached
        /// twice.
        /// </summary>
        private void AttachBridgeManagerHandlers(BridgeManager bridge)
        {
            bridge.ConnectionChanged += BridgeManager_ConnectionChanged;
            bridge.DesignerDocumentReceived += BridgeManager_DesignerDocumentReceived;
        }

        private void DetachBridgeManagerHandlers(BridgeManager? bridge)
        {
            if (bridge == null) return;
            bridge.ConnectionChanged -= BridgeManager_ConnectionChanged;
            bridge.DesignerDocumentReceived -= BridgeManager_DesignerDocumentReceived;
        }

        /// <summary>
        /// Events from any instance other than the current BridgeManager are ignored, so a closed
        /// or replaced bridge cannot repaint the page. A BRIDGE change refreshes all three rows, a
        /// VIEWER or DESIGNER change only its own row, and any other component changes nothing.
        /// </summary>
        private void BridgeManager_ConnectionChanged(object? sender, ConnectionChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, BridgeManager) || BridgeManager == null)
            {
                return;
            }

            Logger?.LogInformation($"BridgeManager ConnectionChanged: {e.Component}={e.IsConnected}");

            if (e.Component == WarpComponent.BRIDGE)
            {
                Bridge_PropertyChanged();
                Viewer_PropertyChanged();
                Designer_PropertyChanged();
            }
            else if (e.Component == WarpComponent.VIEWER)
            {
                Viewer_PropertyChanged();
            }
            else if (e.Component == WarpComponent.DESIGNER)
            {
                Designer_PropertyChanged();
            }
        }

        /// <summary>
        /// Only logs the scenario; the document itself is read from BridgeManager.DesignerDocument
        /// when the page closes.
        /// </summary>
        private void BridgeManager_DesignerDocumentReceived(object? sender, DesignerDocumentReceivedEventArgs e)
        {
            if (!ReferenceEquals(sender, BridgeManager) || BridgeManager == null)
            {
                return;
            }

            Logger?.LogInformation($"Designer Document Received: {e.Scenario}");
        }

        /// <summary>
        /// Expects a non-null BridgeManager, which both callers ensure. On connect it starts one
        /// fire-and-forget send unless a send has already completed or is in flight, so repeated
        /// connection events do not send twice. A missing document only logs a warning and leaves
        /// the row showing Connected; on disconnect the flags are cleared so the next connection
        /// sends again.
        /// </summary>
        private void Viewer_PropertyChanged()
        {
            Logger?.LogInformation($"IsViewerConnected: {BridgeManager!.IsViewerConnected}");

            if (BridgeManager!.IsViewerConnected)
            {
                ViewerStatusText = "Connected";
                ViewerStatusColor = new SolidColorBrush(Colors.Green);
                ViewerButtonText = "Close Viewer";

                if (!SendToViewerYet && !_sendToViewerInFlight)
                {
                    if (WarpRevitDocument == null)
                    {
                        Logger?.LogWarning("Viewer send skipped: WarpRevitDocument is null.");
                        return;
                    }

                    SendWarpDocumentToComponentAsync(BridgeManager, WarpComponent.VIEWER, WarpRevitDocument)
                        .FireAndForget(Logger, nameof(SendWarpDocumentToComponentAsync));
                }
            }
            else
            {
                ViewerStatusText = "Disconnected";
                ViewerStatusColor = new SolidColorBrush(Colors.DarkRed);
                ViewerButtonText = "Open Viewer";
                SendToViewerYet = false;
                _sendToViewerInFlight = false;
            }
        }

        private void Bridge_PropertyChanged()
        {
            Logger?.LogInformation($"IsBridgeConnected: {BridgeManager!.IsBridgeConnected}");

            // IsBridgeConnected mirrors the manager's flag for bindings; the rest only sets text,
            // label and color.
            IsBridgeConnected = BridgeManager!.IsBridgeConnected;
            if (BridgeManager!.IsBridgeConnected)
            {
                BridgeStatusText = "Connected";
                BridgeButtonText = "Close Bridge";
                BridgeStatusColor = new SolidColorBrush(Colors.Green);
            }
            else
            {
                BridgeButtonText = "Open Bridge";
                BridgeStatusText = "Disconnected";
                BridgeStatusColor = new SolidColorBrush(Colors.DarkRed);
            }
        }

        /// <summary>
        /// Same logic as Viewer_PropertyChanged, applied to the designer row and its own pair of
        /// flags.
        /// </summary>
        private void Designer_PropertyChanged()
        {
            Logger?.LogInformation($"IsDesignerConnected: {BridgeManager!.IsDesignerConnected}");

            if (BridgeManager!.IsDesignerConnected)
            {
                DesignerStatusText = "Connected";
                DesignerStatusColor = new SolidColorBrush(Colors.Green);
                DesignerButtonText = "Close Designer";

                if (!SendToDesignerYet && !_sendToDesignerInFlight)
                {
                    if (WarpRevitDocument == null)
                    {
                        Logger?.LogWarning("Designer send skipped: WarpRevitDocument is null.");
                        return;
                    }

                    SendWarpDocumentToComponentAsync(BridgeManager, WarpComponent.DESIGNER, WarpRevitDocument)
                        .FireAndForget(Logger, nameof(SendWarpDocumentToComponentAsync));
                }
            }
            else
            {
                DesignerStatusText = "Disconnected";
                DesignerStatusColor = new SolidColorBrush(Colors.DarkRed);
                DesignerButtonText = "Open Designer";
                SendToDesignerYet = false;
                _sendToDesignerInFlight = false;
            }
        }

        /// <summary>
        /// Marks the send as in flight before awaiting, so connection events arriving during the
        /// await start no second send. Afterwards BridgeManager may have been closed or swapped; if
        /// it is no longer this instance, neither the sent flag nor the failure status is applied.
        /// The finally block clears the in-flight flag in every case.
        /// </summary>
        private async Task SendWarpDocumentToComponentAsync(
            BridgeManager bridge,
            WarpComponent target,
            WarpRevitDocument document)
        {
            if (bridge == null || document == null)
            {
                Logger?.LogWarning(
                    $"{target} send skipped: bridge or WarpRevitDocument is null.");
                return;
            }

            if (target == WarpComponent.VIEWER)
            {
                _sendToViewerInFlight = true;
            }
            else if (target == WarpComponent.DESIGNER)
            {
                _sendToDesignerInFlight = true;
            }

            try
            {
                await bridge.SendWarpDocumentAsync(target, document);

                if (!ReferenceEquals(BridgeManager, bridge))
                {
                    return;
                }

                if (target == WarpComponent.VIEWER)
                {
                    SendToViewerYet = true;
                }
                else if (target == WarpComponent.DESIGNER)
                {
                    SendToDesignerYet = true;
                }
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, $"Failed to send WarpRevitDocument to {target}.");

                if (!ReferenceEquals(BridgeManager, bridge))
                {
                    return;
                }

                // Orange marks a failed send apart from Disconnected; the sent flag stays false,
                // so the next ConnectionChanged for this client starts another send.
                if (target == WarpComponent.VIEWER)
                {
                    SendToViewerYet = false;
                    ViewerStatusText = "Send failed";
                    ViewerStatusColor = new SolidColorBrush(Colors.DarkOrange);
                }
                else if (target == WarpComponent.DESIGNER)
                {
                    SendToDesignerYet = false;
                    DesignerStatusText = "Send failed";
                    DesignerStatusColor = new SolidColorBrush(Colors.DarkOrange);
                }
            }
            finally
            {
                if (target == WarpComponent.VIEWER)
                {
                    _sendToViewerInFlight = false;
                }
                else if (target == WarpComponent.DESIGNER)
                {
                    _sendToDesignerInFlight = false;
                }
            }
        }

        /// <summary>
        /// A document with 12 elements and 3 definitions shows Elements [12]   ElementDefinitions
        /// [3].
        /// </summary>
        private void WarpDocument_PropertyChanged()
        {
            if (WarpRevitDocument != null)
            {
                WarpDocumentStatus =
                    $"Elements [{WarpRevitDocument!.Elements.Count}]   ElementDefinitions [{WarpRevitDocument.ElementDefinitions.Count}]";
            }
            else
            {
                WarpDocumentStatus = "Export document from Revit";
            }
        }

        /// <summary>
        /// With no manager it paints the disconnected state and clears all send flags directly,
        /// since the row helpers dereference BridgeManager. With a manager it recomputes each row
        /// from the live flags, which can also start pending document sends. The document status is
        /// refreshed either way.
        /// </summary>
        private void RefreshUI()
        {
            if (BridgeManager == null)
            {
                IsBridgeConnected = false;

                BridgeStatusText = "Disconnected";
                BridgeStatusColor = new SolidColorBrush(Colors.DarkRed);
                BridgeButtonText = "Open Bridge";

                ViewerStatusText = "Disconnected";
                ViewerStatusColor = new SolidColorBrush(Colors.DarkRed);
                ViewerButtonText = "Open Viewer";
                SendToViewerYet = false;
                _sendToViewerInFlight = false;

                DesignerStatusText = "Disconnected";
                DesignerStatusColor = new SolidColorBrush(Colors.DarkRed);
                DesignerButtonText = "Open Designer";
                SendToDesignerYet = false;
                _sendToDesignerInFlight = false;
            }
            else
            {
                Viewer_PropertyChanged();
                Bridge_PropertyChanged();
                Designer_PropertyChanged();
            }

            WarpDocument_PropertyChanged();
        }

        /// <summary>
        /// Adopts whatever manager BridgeManagerService currently holds. The same instance only
        /// needs a repaint; a different one is adopted after detaching from the old, and a null one
        /// leaves the page disconnected. Only event handlers are attached here; RPC handlers are
        /// registered only in EnsureBridgeManager.
        /// </summary>
        public void SyncFromSharedBridge()
        {
            var shared = _bridgeService.BridgeManager;
            if (ReferenceEquals(shared, BridgeManager))
            {
                RefreshUI();
                return;
            }

            DetachBridgeManagerHandlers(BridgeManager);
            BridgeManager = shared;
            if (BridgeManager != null) AttachBridgeManagerHandlers(BridgeManager);
            RefreshUI();
        }

        #endregion
    }
}
