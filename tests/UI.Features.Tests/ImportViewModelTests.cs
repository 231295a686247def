/*
 * Drives ImportViewModel through a minimal export session. The test publishes a designer document,
 * and the view model, listening for the DesignerDocument change, builds its preview scenes and
 * per-scene calculation zones. It checks which scenes are offered and shown, and that the design's
 * active scene is selected first. It also checks that changing the selected scene switches both
 * the zone averages and the listed luminaires.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Import.ViewModels;
using UI.VisualLighting.Services;
using Xunit;

namespace UI.Features.Tests;

public class ImportViewModelTests
{
    /// <summary>The export session as the import preview sees it: the design it holds.</summary>
    private sealed class Session : IExportSceneDocumentContext
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Holds null until Publish is called, and HasSavedDesignerDocument turns true from then
        /// on.
        /// </summary>
        public WarpDesignerDocument DesignerDocument { get; private set; } = null!;
        public bool HasSavedDesignerDocument => DesignerDocument is not null;
        /// <summary>
        /// Scene selection is not tracked here: every query answers null and every set is ignored.
        /// </summary>
        public bool? GetSceneSelected(Guid sceneId) => null;
        public void SetSceneSelected(Guid sceneId, bool isSelected) { }

        public void Publish(WarpDesignerDocument document)
        {
            DesignerDocument = document;
            // Raising the event with the DesignerDocument name is what makes the view model
            // rebuild its preview.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DesignerDocument)));
        }
    }

    [Fact]
    public void Import_preview_offers_the_designs_scenes_with_their_luminaires_and_each_grids_result_in_that_scene()
    {
        var day = Guid.NewGuid();
        var night = Guid.NewGuid();
        var downlight = new WarpLuminaireDefinition { Guid = Guid.NewGuid(), Label = "Downlight" };
        var design = new WarpDesignerDocument
        {
            ActiveScene = night,
            LuminaireDefinitions = [downlight],
            SceneDefinitions = new List<WarpSceneDefinition>
            {
                new() { Id = day, Name = "Day", IncludedLuminaireDefinitionSettings = { [downlight.Guid] = new WarpSceneLuminaireParameters() } },
                new() { Id = night, Name = "Night" },
                new() { Id = Guid.NewGuid(), Name = "Revit" },
            },
            CalcGrids = new List<WarpCalcGrid>
            {
                new()
                {
                    Guid = Guid.NewGuid(), Label = "Work plane", CalcStatus = CalcStatus.CALCULATED,
                    CalcStatusSceneMap = new Dictionary<Guid, CalcStatus> { [day] = CalcStatus.CALCULATED, [night] = CalcStatus.CALCULATED },
                    CalcPoints = new[] { new WarpCalcPoint { Included = true, Value = new Dictionary<string, float> { [day.ToString()] = 50f, [night.ToString()] = 5f } } }
                }
            }
        };
        // A fresh temp path for each run keeps appearance settings from an earlier run out of the
        // test.
        var settings = Path.Combine(Path.GetTempPath(), "ui-part3-" + Guid.NewGuid().ToString("N"), "settings.json");
        var session = new Session();
        var import = new ImportViewModel(session, new AppearanceService(settings));

        session.Publish(design);

        // The Revit scene is offered only when the user has it created (off by default).
        Assert.Equal(3, import.AvailablePreviewScenes.Count);
        Assert.Equal(new[] { "Day", "Night" }, import.VisiblePreviewScenes.Select(s => s.Name));
        // The design's active scene is shown first.
        Assert.Equal("Night", import.SelectedPreviewScene!.Name);
        // Night is selected, so the zone shows Night's single reading of 5.
        Assert.Equal(5.0, Assert.Single(import.SelectedSceneCalcZones).Avg);

        import.SelectedPreviewScene = import.VisiblePreviewScenes[0];

        Assert.Equal(50.0, Assert.Single(import.SelectedSceneCalcZones).Avg);
        // The luminaire list follows the scene's included definitions, so Day lists the downlight.
        Assert.Equal("Downlight", Assert.Single(import.SelectedPreviewScene.Luminaires).Label);
        Assert.True(import.HasSavedDesignerDocument);
    }
}
