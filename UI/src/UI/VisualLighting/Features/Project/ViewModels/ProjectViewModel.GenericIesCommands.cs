/*
 * Gives the two generic-photometry commands one worker. It hides or shows the active view's
 * lighting fixture instances whose family type belongs to a generic photometric row without IES.
 * The row-side type sets and the phasing flag are read before the Revit UI-thread call. Element
 * lookup and the hide or unhide then run inside that call, in one transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    /// <summary>Hides the active view's lighting fixtures whose type has no IES photometry.</summary>
    [RelayCommand(CanExecute = nameof(HasResults))]
    private void HideGenericsWithoutIes() => SetGenericsWithoutIesVisibility(hide: true);

    /// <summary>
    /// Shows the lighting fixtures without IES photometry again, except types other rows keep hidden; demolished
    /// fixtures stay hidden unless phasing is used.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasResults))]
    private void ShowGenericsWithoutIes() => SetGenericsWithoutIesVisibility(hide: false);

    private void SetGenericsWithoutIesVisibility(bool hide)
    {
        _logger?.LogGeneric($"DEBUG [ProjectViewModel]: {(hide ? "Hide" : "Show")} Generics Without IES – Start\n");
        if (Application == null || GenericPhotometry == null)
        {
            _logger?.LogGeneric("ERROR [ProjectViewModel]: Host Application is not connected; cannot change the visibility of generics without IES.");
            return;
        }

        // Targets are the type ids of generic photometric rows without IES.
        var nonPhotometricTypeIds = new HashSet<long>(_fixtures.GenericPhotometricLeaves
            .Where(item => item.FamilyTypeId.HasValue && !item.HasIesPhotometry)
            .Select(item => item.FamilyTypeId.Value));
        // Types that any row keeps hidden; showing skips them, so it does not undo per-row hides.
        var stillHiddenTypeIds = new HashSet<long>(_fixtures.AllLightingFixtureLeaves
            .Where(item => item.FamilyTypeId.HasValue && !item.IsVisible)
            .Select(item => item.FamilyTypeId.Value));
        // Read before the Revit call: on show, demolished fixtures are kept hidden only while
        // phasing is off.
        var preserveDemolished = !UsePhasing;
        var candidateCount = 0;

        Application.RunOnRevitUIThread(app =>
        {
            var uiDoc = app.ActiveUIDocument;
            var document = uiDoc?.Document;
            var view = uiDoc?.ActiveView;
            if (document == null || view == null || view.IsTemplate)
                return;

            var visualOwnedTypeCache = new Dictionary<long, bool>();
            // On hide the only extra condition is that the fixture is still visible. On show the
            // fixture must be hidden now, its type must not be kept hidden, and it must not be
            // demolished unless phasing is used. Example: showing with type 7 lacking IES but
            // having a hidden row leaves type 7's instances hidden.
            var targetIds = ElementCollectors.GetLightingFixtureInstances(document)
                .Where(fi => nonPhotometricTypeIds.Contains(fi.GetTypeId()?.GetRevitIdValue() ?? -1L))
                .Where(fi => hide || !stillHiddenTypeIds.Contains(fi.GetTypeId()?.GetRevitIdValue() ?? -1L))
                .Where(fi => hide || !preserveDemolished || !IsFixtureDemolished(fi, visualOwnedTypeCache))
                .Where(fi => hide ? !fi.IsHidden(view) : fi.IsHidden(view))
                .Select(fi => fi.Id)
                .ToList();
            candidateCount = targetIds.Count;
            // With no candidates there is no transaction and no refresh, and the log reports 0.
            if (targetIds.Count == 0)
                return;

            RevitTransaction.Run(document, hide ? "Hide Lighting Fixtures Without IES" : "Show Lighting Fixtures Without IES", () =>
            {
                if (hide)
                {
                    view.HideElements(targetIds);
                    return;
                }
                view.UnhideElements(targetIds);
            }, _logger);

            uiDoc?.RefreshActiveView();
        });

        _logger?.LogGeneric($"DEBUG [ProjectViewModel]: {(hide ? "Hide" : "Show")} Generics Without IES – Completed ({candidateCount} fixtures).\n");
    }
}
