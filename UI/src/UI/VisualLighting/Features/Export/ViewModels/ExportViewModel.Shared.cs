/*
 * Holds the export view model's detail-level selection and two derived flags that gate the export
 * cards and page navigation.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Features.Export.ViewModels;

public sealed partial class ExportViewModel : ObservableObject,
    IRequiresExternalEventInit,
    IExportReferenceViewStateSync,
    IPhasingPolicyContext,
    IVisualLightingDataReset,
    IHostDocumentClosingHandler
{

    /// <summary>
    /// The toolkit generates a change-notifying SelectedDetailLevel property from this field, which
    /// starts as "Medium".
    /// </summary>
    [ObservableProperty]
    private string _selectedDetailLevel = "Medium";

    /// <summary>
    /// True only when a project is available and the cards are in the Visible state.
    /// </summary>
    public bool ExportCardsEnabled =>
        IsRevitProjectAvailable && ExportCards == ExportViewModel.CardVisibilityState.Visible;

    /// <summary>
    /// Requires ExportCardsEnabled and also turns false while the import page is active.
    /// </summary>
    public bool AreNavPagesSafe =>
        ExportCardsEnabled && !IsImportPageActive;

}
