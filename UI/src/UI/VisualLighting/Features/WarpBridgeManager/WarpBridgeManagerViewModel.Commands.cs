/*
 * Runs the bridge manager window inside Revit: its commands open and close a bridge and its viewer
 * and designer clients, ping them, send messages, and move Warp documents between Revit and those
 * clients. Work that touches the Revit API is stored as a closure in _pendingExternalAction or
 * _pendingWarpRevitDocFunc and run later through an external event, so most commands only assign a
 * closure and raise. A bridge manager is obtained from the shared bridge service when first
 * needed, and connection and document events are attached to it when it is adopted and detached
 * when it is dropped. Connection changes update status texts, brushes and button labels, and when
 * a viewer or designer connects they push the current exported document to it once, guarded by a
 * sent flag and an in-flight flag.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Nice3point.Revit.Toolkit.External;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Turbolift;
using Autodesk.Revit.DB.ExtensibleStorage;
using Warp;
using Warp.BridgeCore.Models;
using Warp.Import;
using Warp.Export;
using VelreBex.Export;
using Turbolift.WarpClasses;
using UI.VisualLighting.Helpers;
using VisualRevitAddin.Core.Logging;
using VisualRevitAddin.Core.Settings;
using AsyncEventHandler = Nice3point.Revit.Toolkit.External.Handlers.AsyncEventHandler;
using DeserializationException = System.Runtime.Serialization.SerializationException;
using System.Diagnostics;
using System.Text;
using Revit.Utilities.Revit;
using System.Windows.Forms;
using static Warp.Import.Importer;
using Brushes = System.Windows.Media.Brushes;
using View = Autodesk.Revit.DB.View;
using ExternalEvent = Nice3point.Revit.Toolkit.External.ExternalEvent;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Warp.BridgeCore;
using Revit.Utilities;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.WarpBridgeManager;

public sealed partial class WarpBridgeManagerViewModel : ObservableObject, IRequiresExternalEventInit
{
    /// <summary>
    /// Its RaiseAsync is the callback given to the view-data RPC handler, which uses it to collect
    /// view-dependent elements whenever the bridge asks for Revit view data.
    /// </summary>
    private readonly Nice3point.Revit.Toolkit.External.Handlers.AsyncEventHandler<List<WarpViewDependentElement>> viewDataHandler = new();

    [ObservableProperty] private ObservableLogger _logger;
    [ObservableProperty] private string _projectName = string.Empty;
    [ObservableProperty] private string _title;
    [ObservableProperty] private string _bridgeStatusText;
    [ObservableProperty] private string _bridgeButtonText;
    [ObservableProperty] private Brush _bridgeStatusColor;
    [ObservableProperty] private string _viewerStatusText;
    [ObservableProperty] private string _viewerButtonText;
    [ObservableProperty] private Brush _viewerStatusColor;
    [ObservableProperty] private string _designerStatusText;
    [ObservableProperty] private string _designerButtonText;
    [ObservableProperty] private Brush _designerStatusColor;
    [ObservableProperty] private BridgeManager _bridgeManager;
    [ObservableProperty] private bool _isBridgeConnected;
    [ObservableProperty] private bool _sendToViewerYet;
    [ObservableProperty] private bool _sendToDesignerYet;
    [ObservableProperty] private WarpComponent _sendMessageTarget;
    [ObservableProperty] private string _sendMessageText;
    [ObservableProperty] private string _warpDocumentStatus = "Export document from Revit";

    /// <summary>
    /// ExternalHandler reads _pendingExternalAction when the event runs, not when Raise is called,
    /// so a closure assigned by a later command before Revit runs the event replaces the earlier
    /// one; WarpRevitDocumentAsync dereferences _pendingWarpRevitDocFunc with the null-forgiving
    /// operator, so that field must be set before RaiseAsync.
    /// </summary>
    public WarpBridgeManagerViewModel(ObservableLogger logger, BridgeManagerService bridgeService, IAppearanceService appearanceService)
    {
        Title = "Bridge Manager (Internal)";
        _appearanceService = appearanceService;
        _bridgeService = bridgeService;
        Logger = logger;
        Logger?.Log(LogLevel.Information, "Init WarpBridgeManagerViewModel");
        // Falls back to an empty string when there is no active document or it has no project
        // information.
        ProjectName = Nice3point.Revit.Toolkit.RevitContext.ActiveDocument?.ProjectInformation?.Name ?? string.Empty;
        ExternalHandler = new ExternalEvent(app => _pendingExternalAction?.Invoke(app));
        WarpRevitDocumentAsync = new AsyncRequestExternalEvent<WarpRevitDocument>(app => _pendingWarpRevitDocFunc!(app));

        // Initialize connection state properties
        BridgeButtonText = "Open Bridge";
        BridgeStatusText = "Disconnected";
        BridgeStatusColor = new SolidColorBrush(Colors.DarkRed);

        ViewerButtonText = "Open Viewer";
        ViewerStatusText = "Disconnected";
        ViewerStatusColor = new SolidColorBrush(Colors.DarkRed);

        DesignerButtonText = "Open Designer";
        DesignerStatusText = "Disconnected";
        DesignerStatusColor = new SolidColorBrush(Colors.DarkRed);

        // Sets WarpDocumentStatus from whatever WarpRevitDocument holds at construction, giving
        // the placeholder text when it is null.
        WarpDocument_PropertyChanged();
    }

    [RelayCommand]
    private void SendMessage()
    {
        // Does nothing without a bridge; unlike the open/close commands it never creates one.
        if (BridgeManager == null) return;
        BridgeManager.SendMessage(SendMessageText, SendMessageTarget);
    }

    [RelayCommand]
    private void BridgeOpenClose()
    {
        Logger?.Log(LogLevel.Information, "BridgeOpenClose Command");
        // True only when no manager existed before this call; a manager created just now is left
        // to its own startup, and only an existing but disconnected manager is asked to reconnect.
        var bridgeCreated = BridgeManager == null;
        EnsureBridgeManager();
        if (BridgeManager.IsBridgeConnected == false)
        {
            if (!bridgeCreated)
                BridgeManager.ReconnectBridge();
        }
        else
        {
            // Handlers are detached before the service closes the bridge so its last events no
            // longer reach this model; clearing both pairs of send flags makes a later bridge push
            // the document to each client again.
            DetachBridgeManagerHandlers(BridgeManager);
            _bridgeService.CloseBridgeManager();
            BridgeManager = null;
            
            SendToViewerYet = false;
            SendToDesignerYet = false;
            _sendToViewerInFlight = false;
            _sendToDesignerInFlight = false;
            RefreshUI();
        }
    }

    [RelayCommand]
    private void ViewerOpenClose()
    {
        Logger?.Log(LogLevel.Information, "ViewerOpenClose Command");
        EnsureBridgeManager();
        // A disconnected viewer is opened; a connected one is sent CLOSEAPP, and its flags are
        // cleared so the next connection sends the document again.
        if (BridgeManager.IsViewerConnected == false)
            OpenComponentWhenDocumentReady(WarpComponent.VIEWER);
        else
        {
            BridgeManager.SendCommand(WarpCommand.CLOSEAPP, WarpComponent.VIEWER);
            SendToViewerYet = false;
            _sendToViewerInFlight = false;
        }
    }

    [RelayCommand]
    private void DesignerOpenClose()
    {
        Logger?.Log(LogLevel.Information, "DesignerOpenClose Command");
        EnsureBridgeManager();
        if (BridgeManager.IsDesignerConnected == false)
            OpenComponentWhenDocumentReady(WarpComponent.DESIGNER);
        else
        {
            BridgeManager.SendCommand(WarpCommand.CLOSEAPP, WarpComponent.DESIGNER);
            SendToDesignerYet = false;
            _sendToDesignerInFlight = false;
        }
    }

    /// <summary>
    /// With a document already exported, the open command is sent at once on the caller's thread;
    /// otherwise export and open are deferred into one external event, so the client is opened only
    /// after the export finishes and the connection handler then has a document to push.
    /// </summary>
    private void OpenComponentWhenDocumentReady(WarpComponent target)
    {
        if (WarpRevitDocument != null)
        {
            BridgeManager.SendOpenCommand(target, _appearanceService.IsConsoleVisible);
            return;
        }

        _pendingExternalAction = _ =>
        {
            EnsureWarpDocumentFromRevit();
            BridgeManager.SendOpenCommand(target, _appearanceService.IsConsoleVisible);
        };
        ExternalHandler.Raise();
    }

    /// <summary>
    /// Only calls Exporter.GetWarpDocument when no document is cached; every caller invokes it from
    /// inside an external-event closure.
    /// </summary>
    private void EnsureWarpDocumentFromRevit()
    {
        if (WarpRevitDocument != null)
            return;

        Logger?.Log(LogLevel.Information, "GetWarpDocument Command");
        WarpRevitDocument = Exporter.GetWarpDocument();
        Logger?.Log(LogLevel.Information, "GetWarpDocument Completed");
    }

    [RelayCommand]
    private void BridgePing()
    {
        Logger?.Log(LogLevel.Information, "BridgePing Command");
        if (BridgeManager == null) return;
        BridgeManager.Ping(WarpComponent.BRIDGE);
    }

    [RelayCommand]
    private void ViewerPing()
    {
        Logger?.Log(LogLevel.Information, "ViewerPing Command");
        if (BridgeManager == null) return;
        BridgeManager.Ping(WarpComponent.VIEWER);
    }

    [RelayCommand]
    private void DesignerPing()
    {
        Logger?.Log(LogLevel.Information, "DesignerPing Command");
        if (BridgeManager == null) return;
        BridgeManager.Ping(WarpComponent.DESIGNER);
    }

    private void RegisterBridgeRpcHandlers(BridgeManager bridge)
    {
        // Each "VisualLighting.GetRevitViewData" request is passed to RevitViewDataRpcHandler
        // together with viewDataHandler.RaiseAsync, the logger and a "BRIDGE MANAGER" label.
        bridge.RegisterRpcHandler<GetRevitViewDataRequest, RevitViewDataResponse>(
            "VisualLighting.GetRevitViewData",
            RpcMethods.GetRevitViewData,
            request => RevitViewDataRpcHandler.HandleAsync(request, viewDataHandler.RaiseAsync, Logger, "BRIDGE MANAGER"));
    }

    private void EnsureBridgeManager()
    {
        // Returns the existing manager untouched, so repeated commands do not register RPC
        // handlers or attach events twice.
        if (BridgeManager != null) return;
        Logger?.Log(LogLevel.Information, "Creating BridgeManager on demand");
        BridgeManager = _bridgeService.EnsureBridgeManager(
            _appearanceService.IsConsoleVisible,
            UIThread.GetBridgeCallbackDispatcher(),
            false,
            BridgeStartupMode.Session);
        RegisterBridgeRpcHandlers(BridgeManager);
        AttachBridgeManagerHandlers(BridgeManager);
        // Marks the model initialized so a later Loaded does not adopt the manager again and
        // attach a second set of handlers.
        _isInitialized = true;
    }

    [RelayCommand]
    private void Loaded()
    {
        // Runs its body once; if the service already holds an active bridge, that bridge is
        // adopted with RPC handlers and events, and RefreshUI then shows either its state or the
        // disconnected defaults.
        if (_isInitialized) return;
        Logger?.Log(LogLevel.Information, "On Loaded Command");
        if (_bridgeService.HasActiveBridge)
        {
            BridgeManager = _bridgeService.BridgeManager;
            RegisterBridgeRpcHandlers(BridgeManager);
            AttachBridgeManagerHandlers(BridgeManager);
        }
        RefreshUI();
        _isInitialized = true;
    }

    [RelayCommand]
    private void Closing()
    {
        Logger?.Log(LogLevel.Information, "On Closing Command");
        // A designer document still held by the bridge is queued for import before the bridge is
        // closed; the import closure captures the document as a parameter, so clearing
        // BridgeManager afterwards does not lose it.
        if (BridgeManager == null) return;
        if (BridgeManager.DesignerDocument != null)
        {
            Logger?.Log(LogLevel.Information, "Importing Designer Document");
            ImportDesignerDocumentExternalEvent();
        }

        Logger?.Log(LogLevel.Information, "Closing Bridge");
        DetachBridgeManagerHandlers(BridgeManager);
        _bridgeService.CloseBridgeManager();
        BridgeManager = null;
    }

    [RelayCommand]
    private void ImportDesignerDocumentExternalEvent()
    {
        // The null-conditional covers both a missing bridge and a bridge without a designer
        // document.
        var designerDocument = BridgeManager?.DesignerDocument;
        if (designerDocument == null)
        {
            Logger?.Log(LogLevel.Warning, "ImportDesignerDocument skipped: DesignerDocument is null.");
            return;
        }

        QueueImportDesignerDocument(designerDocument);
    }

    /// <summary>
    /// Also reached from the file import path, hence its own null check.
    /// </summary>
    private void QueueImportDesignerDocument(WarpDesignerDocument designerDocument)
    {
        if (designerDocument == null)
        {
            Logger?.Log(LogLevel.Warning, "ImportDesignerDocument skipped: designer document is null.");
            return;
        }

        // Everything below runs later inside Revit's external event, after this method has
        // returned.
        _pendingExternalAction = application =>
        {
            var document = application.ActiveUIDocument?.Document;
            if (document == null)
            {
                Logger?.Log(LogLevel.Warning, "ImportDesignerDocument skipped: active Revit document is null.");
                return;
            }

            // An export is done here if needed only to learn the current view id; if that id does
            // not resolve to a View, Revit's active view is used instead.
            if (WarpRevitDocument == null)
                WarpRevitDocument = Exporter.GetWarpDocument();

            var viewId = RevitIdHelper.FromLong(WarpRevitDocument.CurrentViewId);
            var activeView = document.GetElement(viewId) as View ?? Nice3point.Revit.Toolkit.RevitContext.ActiveView;

            // Import failures are logged and not rethrown, so the exception does not propagate out
            // of the external event.
            try
            {
                Importer.ImportDesignerDocument(
                    document,
                    activeView,
                    designerDocument,
                    createDirectShades: false,
                    x: null,
                    y: null,
                    z: null,
                    createBeforePreview: true,
                    luminaireIndex: null,
                    luminaireLibrary: null,
                    importAction: null,
                    luminaireReplacementScope: RevitLuminaireReplacementScope.ExportedInstancesOnly);
            }
            catch (Exception ex)
            {
                Logger?.Log(LogLevel.Error, ex,
                    "ImportDesignerDocument failed; no changes were applied. The design was saved for recovery. Please contact support.");
            }
        };
        ExternalHandler.Raise();
    }

    [RelayCommand]
    private void SaveProjectName()
    {
        // Writes the bound ProjectName into the document's project information inside a
        // transaction named "Save project name".
        _pendingExternalAction = application =>
        {
            var doc = application.ActiveUIDocument.Document;
            RevitTransaction.Run(doc, "Save project name", () => doc.ProjectInformation.Name = ProjectName, Logger);
        };
        ExternalHandler.Raise();
    }

    [RelayCommand]
    private void GetWarpDocument()
    {
        Logger?.Log(LogLevel.Information, "GetWarpDocument Command");
        // The file dialog is shown on the UI thread before the event is raised; cancelling returns
        // without exporting.
        var saveFileDialog = new SaveFileDialog
        {
            Title = "Export WarpRevitDocument",
            Filter = "WarpRevitDocument (*.rwarp)|*.rwarp",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            DefaultExt = "rwarp",
            AddExtension = true
        };

        if (saveFileDialog.ShowDialog() != true)
            return;
        var outputPath = saveFileDialog.FileName;

        // The export always runs again here, replacing any cached WarpRevitDocument, and
        // MainView3D is set from its CurrentViewId before the bytes are written.
        _pendingExternalAction = application =>
        {
            var sw = Stopwatch.StartNew();
            WarpRevitDocument = Exporter.GetWarpDocument();
            MainView3D = Nice3point.Revit.Toolkit.RevitContext.ActiveDocument.GetElement(
                RevitIdHelper.FromLong(WarpRevitDocument.CurrentViewId)) as View;
            File.WriteAllBytes(outputPath, WarpRevitDocument.Serialize());
            sw.Stop();
            Logger?.Log(LogLevel.Information, "GetWarpDocument completed in {ElapsedSeconds:F1}s; saved to {Path}",
                sw.Elapsed.TotalSeconds, outputPath);
            // Refreshes the status line because the cached document was just replaced.
            WarpDocument_PropertyChanged();
        };
        ExternalHandler.Raise();
    }

    [RelayCommand]
    private async Task GetWarpDocumentExternalEvent()
    {
        // The closure returns the document instead of storing it, so the awaiting command assigns
        // WarpRevitDocument and refreshes the status once the event completes.
        _pendingWarpRevitDocFunc = application =>
        {
            Logger?.Log(LogLevel.Information, "GetWarpDocument ExternalEvent Command");
            var doc = Exporter.GetWarpDocument();
            MainView3D = Nice3point.Revit.Toolkit.RevitContext.ActiveDocument.GetElement(
                RevitIdHelper.FromLong(doc.CurrentViewId)) as View;
            Logger?.Log(LogLevel.Information, "GetWarpDocument ExternalEvent Completed");
            return doc;
        };
        WarpRevitDocument = await WarpRevitDocumentAsync.RaiseAsync();
        WarpDocument_PropertyChanged();
    }

    [RelayCommand]
    private void ImportWarpDesignerDocument()
    {
        Logger?.Log(LogLevel.Information, "ImportWarpDesignerDocument: selecting .dwarp file");
        // The .dwarp file is read and deserialized on the UI thread; a read or format failure is
        // logged and nothing is queued.
        var openFileDialog = new OpenFileDialog
        {
            Title = "Import WarpDesignerDocument",
            Filter = "WarpDesignerDocument (*.dwarp)|*.dwarp|All files (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
        };

        if (openFileDialog.ShowDialog() != true)
            return;

        WarpDesignerDocument designerDocument;
        try
        {
            var bytes = File.ReadAllBytes(openFileDialog.FileName);
            designerDocument = WarpDesignerDocument.Deserialize(bytes);
        }
        catch (Exception ex)
        {
            Logger?.Log(LogLevel.Error, ex, "Failed to read or deserialize .dwarp file: {Path}", openFileDialog.FileName);
            return;
        }

        Logger?.Log(LogLevel.Information, "Importing Designer Document from file: {Path}", openFileDialog.FileName);
        QueueImportDesignerDocument(designerDocument);
    }

    [RelayCommand]
    private void WriteViewerInput()
    {
        // Folder selection happens inside the external-event closure; cancelling there leaves the
        // export done but writes no file.
        _pendingExternalAction = app =>
        {
            Logger?.Log(LogLevel.Information, "WriteViewerInput Command");
            EnsureWarpDocumentFromRevit();
            var folderPath = SelectFolder("Select Viewer Input Folder");
            if (folderPath == null)
                return;
            // FileMode.Create overwrites an existing RevitInput.bin in the chosen folder.
            var filePath = System.IO.Path.Combine(folderPath, "RevitInput.bin");
            using var fs = File.Open(filePath, FileMode.Create);
            using var writer = new BinaryWriter(fs, Encoding.Unicode, leaveOpen: false);
            // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so the chosen
            // text encoding has no effect on this file.
            writer.Write(WarpRevitDocument.Serialize());
            Logger?.Log(LogLevel.Information, "Viewer Input File Written");
        };
        ExternalHandler.Raise();
    }

    [RelayCommand]
    private void WriteEngineInput()
    {
        _pendingExternalAction = app =>
        {
            Logger?.Log(LogLevel.Information, "WriteEngineInput Command");
            EnsureWarpDocumentFromRevit();
            var folderPath = SelectFolder("Select Engine Input Folder");
            if (folderPath == null)
                return;
            // The export and folder choice happen before this check, so without a bridge they are
            // done and then discarded.
            if (BridgeManager == null)
            {
                Logger?.Log(LogLevel.Warning, "WriteEngineInput skipped: no bridge is open.");
                return;
            }
            // The directory is set first so the document sent to the BRIDGE component afterwards
            // is written to that folder.
            BridgeManager.SendSetDirectoryCommand(folderPath);
            BridgeManager.SendWarpDocument(WarpComponent.BRIDGE, WarpRevitDocument);
            Logger?.Log(LogLevel.Information, "Engine Input File Written");
        };
        ExternalHandler.Raise();
    }

    /// <summary>
    /// Returns null when the dialog is cancelled or the selected path does not exist as a
    /// directory.
    /// </summary>
    private static string? SelectFolder(string title)
    {
        using var folderBrowserDialog = new FolderBrowserDialog();

        return folderBrowserDialog.ShowDialog() == DialogResult.OK &&
               System.IO.Directory.Exists(folderBrowserDialog.SelectedPath)
            ? folderBrowserDialog.SelectedPath
            : null;
    }
    
    /// <summary>
    /// Fixed labels read by the view's bindings.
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
    
    
    //
    // BridgeManager handlers
    //
    
    private void AttachBridgeManagerHandlers(BridgeManager bridge)
    {
        // Each adopted manager must get exactly one attach and one matching detach; attaching
        // twice would run every handler twice per event.
        bridge.ConnectionChanged += BridgeManager_ConnectionChanged;
        bridge.DesignerDocumentReceived += BridgeManager_DesignerDocumentReceived;
    }

    private void DetachBridgeManagerHandlers(BridgeManager bridge)
    {
        // Accepts null so callers can pass the current BridgeManager property without checking it
        // first.
        if (bridge == null) return;
        bridge.ConnectionChanged -= BridgeManager_ConnectionChanged;
        bridge.DesignerDocumentReceived -= BridgeManager_DesignerDocumentReceived;
    }

    private void BridgeManager_ConnectionChanged(object sender, ConnectionChangedEventArgs e)
    {
        // Ignores events from any manager other than the current one, such as one already closed
        // or replaced.
        if (!ReferenceEquals(sender, BridgeManager) || BridgeManager == null) return;
        Logger?.Log(LogLevel.Information, $"BridgeManager ConnectionChanged: {e.Component}={e.IsConnected}");

        // A BRIDGE change re-reads all three states; a VIEWER or DESIGNER change re-reads only its
        // own, and events for any other component are ignored.
        if (e.Component == WarpComponent.BRIDGE)
        {
            Bridge_PropertyChanged();
            Viewer_PropertyChanged();
            Designer_PropertyChanged();
            return;
        }

        if (e.Component == WarpComponent.VIEWER)
        {
            Viewer_PropertyChanged();
            return;
        }

        if (e.Component == WarpComponent.DESIGNER)
            Designer_PropertyChanged();
    }

    private void BridgeManager_DesignerDocumentReceived(object sender, DesignerDocumentReceivedEventArgs e)
    {
        if (!ReferenceEquals(sender, BridgeManager) || BridgeManager == null) return;
        // Only logs; the received document stays on BridgeManager.DesignerDocument until Closing
        // or the import command picks it up.
        Logger?.Log(LogLevel.Information, $"Designer Document Received: {e.Scenario}");
    }

    private void Viewer_PropertyChanged()
    {
        // Dereferences BridgeManager, so callers must only invoke it while a manager is present,
        // as ConnectionChanged and RefreshUI ensure.
        Logger?.Log(LogLevel.Information, $"IsViewerConnected: {BridgeManager.IsViewerConnected}");

        if (BridgeManager.IsViewerConnected)
        {
            ViewerStatusText = "Connected";
            ViewerStatusColor = new SolidColorBrush(Colors.Green);
            ViewerButtonText = "Close Viewer";

            // Sends only when nothing has been sent and no send is running; a second connected
            // event arriving during a send sees the in-flight flag and skips.
            if (!SendToViewerYet && !_sendToViewerInFlight)
            {
                // Without an exported document the status stays Connected and no send happens; a
                // later connection event or RefreshUI retries.
                if (WarpRevitDocument == null)
                {
                    Logger?.Log(LogLevel.Warning, "Viewer send skipped: WarpRevitDocument is null.");
                    return;
                }

                // The task is not awaited here; it is handed to FireAndForget with the logger and
                // the method name.
                SendWarpDocumentToComponentAsync(BridgeManager, WarpComponent.VIEWER, WarpRevitDocument)
                    .FireAndForget(Logger, nameof(SendWarpDocumentToComponentAsync));
            }
        }
        else
        {
            ViewerStatusText = "Disconnected";
            ViewerStatusColor = new SolidColorBrush(Colors.DarkRed);
            ViewerButtonText = "Open Viewer";
            // Clearing both flags on disconnect lets the next connection send the document again.
            SendToViewerYet = false;
            _sendToViewerInFlight = false;
        }
    }

    private void Bridge_PropertyChanged()
    {
        Logger?.Log(LogLevel.Information, $"IsBridgeConnected: {BridgeManager.IsBridgeConnected}");
        // Mirrors the manager's bridge state into the bindable IsBridgeConnected before the texts
        // change.
        IsBridgeConnected = BridgeManager.IsBridgeConnected;
        if (BridgeManager.IsBridgeConnected)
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

    private void Designer_PropertyChanged()
    {
        // Same flow as Viewer_PropertyChanged, using the designer's state, flags and texts.
        Logger?.Log(LogLevel.Information, $"IsDesignerConnected: {BridgeManager.IsDesignerConnected}");

        if (BridgeManager.IsDesignerConnected)
        {
            DesignerStatusText = "Connected";
            DesignerStatusColor = new SolidColorBrush(Colors.Green);
            DesignerButtonText = "Close Designer";

            if (!SendToDesignerYet && !_sendToDesignerInFlight)
            {
                if (WarpRevitDocument == null)
                {
                    Logger?.Log(LogLevel.Warning, "Designer send skipped: WarpRevitDocument is null.");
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

    private async Task SendWarpDocumentToComponentAsync(BridgeManager bridge, WarpComponent target, WarpRevitDocument document)
    {
        // Only VIEWER and DESIGNER set flags here; any other target is sent without tracking.
        if (bridge == null || document == null)
        {
            Logger?.Log(LogLevel.Warning, $"{target} send skipped: bridge or WarpRevitDocument is null.");
            return;
        }

        // The in-flight flag is set before the await so connection events arriving during the send
        // do not start a second one.
        if (target == WarpComponent.VIEWER)
            _sendToViewerInFlight = true;
        else if (target == WarpComponent.DESIGNER)
            _sendToDesignerInFlight = true;

        try
        {
            await bridge.SendWarpDocumentAsync(target, document);
            // If the bridge was closed or replaced during the await, the flags are left alone
            // because closing or RefreshUI has already reset them for the current manager.
            if (!ReferenceEquals(BridgeManager, bridge))
                return;

            if (target == WarpComponent.VIEWER)
            {
                _sendToViewerInFlight = false;
                SendToViewerYet = true;
            }
            else if (target == WarpComponent.DESIGNER)
            {
                _sendToDesignerInFlight = false;
                SendToDesignerYet = true;
            }
        }
        catch (Exception ex)
        {
            // On failure the sent flag stays false and the status shows "Send failed" in orange,
            // so the next connection event or RefreshUI tries the send again.
            Logger?.Log(LogLevel.Error, ex, $"Failed to send WarpRevitDocument to {target}.");
            if (!ReferenceEquals(BridgeManager, bridge))
                return;

            if (target == WarpComponent.VIEWER)
            {
                _sendToViewerInFlight = false;
                SendToViewerYet = false;
                ViewerStatusText = "Send failed";
                ViewerStatusColor = new SolidColorBrush(Colors.DarkOrange);
            }
            else if (target == WarpComponent.DESIGNER)
            {
                _sendToDesignerInFlight = false;
                SendToDesignerYet = false;
                DesignerStatusText = "Send failed";
                DesignerStatusColor = new SolidColorBrush(Colors.DarkOrange);
            }
        }
    }

    private void WarpDocument_PropertyChanged()
    {
        // For example, 120 elements and 15 definitions give "Elements [120]   ElementDefinitions
        // [15]".
        if (WarpRevitDocument != null)
            WarpDocumentStatus = $"Elements [{WarpRevitDocument.Elements.Count}]   ElementDefinitions [{WarpRevitDocument.ElementDefinitions.Count}]";
        else
            WarpDocumentStatus = "Export document from Revit";
    }

    private void RefreshUI()
    {
        // With no manager every label and flag returns to the disconnected defaults; otherwise the
        // three handlers re-read the live state and may start document sends to clients that are
        // connected but not yet served.
        if (BridgeManager == null)
        {
            // Initialize connection state properties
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

    public void SyncFromSharedBridge()
    {
        var bridge = _bridgeService.BridgeManager;
        // When the service still holds the same manager, only the labels are refreshed and
        // handlers are not touched.
        if (ReferenceEquals(bridge, BridgeManager))
        {
            RefreshUI();
            return;
        }

        // Handlers move from the old manager to the service's current one, which may be null, in
        // which case RefreshUI resets everything to disconnected.
        DetachBridgeManagerHandlers(BridgeManager);
        BridgeManager = bridge;
        if (BridgeManager != null)
            AttachBridgeManagerHandlers(BridgeManager);

        RefreshUI();
    }
}
