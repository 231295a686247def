using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Nice3point.Revit.Toolkit.External;
using Turbolift.WarpClasses;
using UI.VisualLighting.Services.Interfaces;
using Warp.BridgeCore.Models;

namespace UI.VisualLighting.Features.WarpBridgeManager;

/// <summary>
/// The state the Bridge Manager's commands share: its services, the one external event that
/// runs whatever Revit work is pending, and the exported document.
/// </summary>
public sealed partial class WarpBridgeManagerViewModel
{
    private readonly IAppearanceService _appearanceService;
    private readonly BridgeManagerService _bridgeService;

    /// <summary>Set once the bridge's RPC handlers and events are attached (Loaded or on demand).</summary>
    private bool _isInitialized;

    /// <summary>The Revit work the next raise of <see cref="ExternalHandler"/> runs.</summary>
    private Action<UIApplication>? _pendingExternalAction;

    /// <summary>The export the next <see cref="WarpRevitDocumentAsync"/> raise runs.</summary>
    private Func<UIApplication, WarpRevitDocument>? _pendingWarpRevitDocFunc;

    /// <summary>True while the exported document is being sent to the viewer (or designer).</summary>
    private bool _sendToViewerInFlight;
    private bool _sendToDesignerInFlight;

    private Nice3point.Revit.Toolkit.External.ExternalEvent ExternalHandler { get; }

    private AsyncRequestExternalEvent<WarpRevitDocument> WarpRevitDocumentAsync { get; }

    /// <summary>The document last exported from Revit; null until the first export.</summary>
    public WarpRevitDocument? WarpRevitDocument { get; private set; }

    /// <summary>The 3D view the last export was made from.</summary>
    public View? MainView3D { get; private set; }

    /// <summary>
    /// The external events are made in the constructor (the toolkit's events may be made before
    /// the host can raise them), so nothing is left to do here.
    /// </summary>
    public void InitializeExternalEvents()
    {
    }
}
