using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The guided bounds summary (<see cref="RefreshGuidedBoundsSummaryFromCurrentViewAsync" />, GuidedSummary.cs): the fixtures of
/// the active document classified against the current section box, published as the rows' in-bounds counts.
/// </summary>
public sealed partial class ProjectViewModel
{
    /// <summary>The section box the page last applied or read (the view service's current bounds).</summary>
    private BoundingBoxXYZ? _sectionBox => _viewService.CurrentBounds;

    private bool _isGuidedBoundsSummaryUpdating;

    /// <summary>True while a guided bounds summary is being computed.</summary>
    public bool IsGuidedBoundsSummaryUpdating
    {
        get => _isGuidedBoundsSummaryUpdating;
        private set => SetProperty(ref _isGuidedBoundsSummaryUpdating, value);
    }

    private void BeginUiUpdate() => IsGuidedBoundsSummaryUpdating = true;

    private void EndUiUpdate() => IsGuidedBoundsSummaryUpdating = false;

    private void ApplyReadyBoundsSummaryResult(ProjectViewModelBoundsBackgroundWork.BoundsSummaryResult result) =>
        PublishLightingFixtureViewBounds(result.TypeResults, result.DefinitionResults);

    /// <summary>The summary's host-thread work and its result.</summary>
    private static class ProjectViewModelBoundsBackgroundWork
    {
        public sealed record BoundsSummaryResult(
            CancellationToken Token,
            Dictionary<long, LightingFixtureViewBoundsCount> TypeResults,
            Dictionary<Guid, LightingFixtureViewBoundsCount> DefinitionResults);

        /// <summary>
        /// Classifies the document's fixtures against <paramref name="sectionBox" /> when the box is active (otherwise
        /// every placed fixture counts as inside). <paramref name="ceilingFloor" /> holds the chosen ceiling (X) and
        /// floor (Y) elevations, 0 when none is chosen; a chosen one replaces the box's top or bottom.
        /// </summary>
        public static BoundsSummaryResult BuildSummaryResult(
            Document doc,
            BoundingBoxXYZ? sectionBox,
            XYZ ceilingFloor,
            bool sectionBoxActive,
            CancellationToken token,
            object? lightingFixtureViewService)
        {
            if (doc == null || token.IsCancellationRequested)
                return new BoundsSummaryResult(token, new(), new());

            BoundingBoxXYZ? box = null;
            if (sectionBoxActive && sectionBox != null)
            {
                var minZ = ceilingFloor.Y != 0.0 ? ceilingFloor.Y : sectionBox.Min.Z;
                var maxZ = ceilingFloor.X != 0.0 ? ceilingFloor.X : sectionBox.Max.Z;
                box = new BoundingBoxXYZ
                {
                    Min = new XYZ(sectionBox.Min.X, sectionBox.Min.Y, minZ),
                    Max = new XYZ(sectionBox.Max.X, sectionBox.Max.Y, maxZ),
                    Transform = sectionBox.Transform,
                };
            }

            var (typeResults, definitionResults) = ComputeLightingFixtureViewBounds(ElementCollectors.GetLightingFixtureInstances(doc), box);
            return new BoundsSummaryResult(token, typeResults, definitionResults);
        }

        public static CancellationToken ReadResultToken(BoundsSummaryResult result) => result.Token;
    }
}
