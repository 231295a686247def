/*
 * Applies up to four luminaire display toggles to the project: web diagrams, labels, Revit
 * placeholder visibility and general luminaire visibility. Parameters are stored in nullable
 * fields, and Execute runs from both Start and StepComplete, so the command needs no picks.
 * Execute records every touched entity in one EntityChange: project settings, product inserts,
 * product definitions and arrangements. A ProductCoordinator watches that change before it is
 * committed, and OnEnded reports the committed entities.
 */
using DomainData.DrawingEntity;
using DomainData.Entity.Products;
using DomainData.Project;
using DomainLogic.ChangeCoordinator;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Changes luminaire display settings (webs, labels, revit luminaires, luminaires)
/// </summary>
internal class LuminaireDisplay : BaseDesignCmd
{
    /// <summary>
    /// Null means the setting was not requested and is left alone; a value stays set across later
    /// ApplyParameters calls that omit its key.
    /// </summary>
    private bool? showWebs;
    private bool? showLabels;
    private bool? showRevitLuminaires;
    private bool? showLuminaires;

    public LuminaireDisplay(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "luminairedisplay";
        DisplayName = "Luminaire Display Settings";
        Description = "Change project Luminaire display settings";
        Summary = "Luminaire Display Settings controls what luminaire and arrangement visuals are shown in the drawing. " +
                  "It can independently toggle the visibility of luminaire web diagrams, luminaire labels, Revit-sourced luminaires, and designer-placed luminaires.\n\n" +
                  "Changes take effect immediately and are saved with the project. " +
                  "These settings affect what appears in both the drawing view. " +
                  "They are typically controlled from the luminaire tab.";
          InputMode = InputMode.None;
      }

    /// <summary>
    /// Only keys that are present overwrite a field, and a null dictionary changes nothing; a value
    /// that is not a boxed bool throws InvalidCastException at the cast.
    /// </summary>
    public override void ApplyParameters(Dictionary<string, object> parameters)
    {
        if (parameters != null)
        {
            if (parameters.ContainsKey("webs"))
            {
                showWebs = (bool)parameters["webs"];
            }
            if (parameters.ContainsKey("labels"))
            {
                showLabels = (bool)parameters["labels"];
            }
            if (parameters.ContainsKey("revitluminaires"))
            {
                showRevitLuminaires = (bool)parameters["revitluminaires"];
            }
            if (parameters.ContainsKey("luminaires"))
            {
                showLuminaires = (bool)parameters["luminaires"];
            }
        }
    }

    /// <summary>
    /// With InputMode.None there is nothing to pick, so the command applies its stored toggles as
    /// soon as it starts.
    /// </summary>
    public override void Start()
    {
        Execute();
    }

    /// <summary>
    /// Returning true after Execute lets a repeated step reapply the same toggles.
    /// </summary>
    public override bool StepComplete()
    {
        Execute();
        return true;
    }

    public void Execute()
    {
        // Only the first ProjectSettings entity is updated; any others are ignored.
        var settings = project.GetEntityType<ProjectSettings>().FirstOrDefault();
        var prodDefs = project.GetEntityType<BaseProductDefinition>();
        // Work proceeds if there is either a settings entity or at least one product definition;
        // otherwise the command ends unsuccessfully.
        if (prodDefs.Any() || settings != null)
        {
            // When no toggle was supplied, the command ends with the same "No luminaires to apply"
            // result as an empty project.
            if (showWebs != null || showLabels != null || showRevitLuminaires != null || showLuminaires != null)
            {
                // ApplyChangeWatchers is false here; the ProductCoordinator below is attached to
                // the change explicitly instead.
                var change = new EntityChange { Label = DisplayName, ApplyChangeWatchers = false };
                if (settings != null)
                {
                    if (showLabels != null)
                    {
                        if (settings.LuminaireLabels != showLabels.Value)
                        {
                            settings.LuminaireLabels = showLabels.Value;
                        }
                    }
                    if (showWebs != null)
                    {
                        if (settings.LuminaireShowWebs != showWebs.Value)
                        {
                            settings.LuminaireShowWebs = showWebs.Value;
                        }
                    }
                    if (showRevitLuminaires != null)
                    {
                        if (settings.ShowRevitLuminaires != showRevitLuminaires.Value)
                        {
                            settings.ShowRevitLuminaires = showRevitLuminaires.Value;
                        }
                    }                    
                    if (showLuminaires != null)
                    {
                        if (settings.ShowLuminaires != showLuminaires.Value)
                        {
                            settings.ShowLuminaires = showLuminaires.Value;
                        }
                    }
                    // The settings entity is tracked even when every requested value already
                    // matched, so a settings-only run still records it.
                    change.TrackChanged([settings]);
                }
                if (showWebs != null)
                {
                    // Inserts are grouped by definition so that only inserts whose definition
                    // exists in prodDefs get their web flag changed; orphaned inserts are skipped.
                    var groups = project.GetEntityType<ProductInsert>().GroupBy(x => x.ProductDefinitionId);
                    foreach (var grp in groups)
                    {
                        var pDef = prodDefs.FirstOrDefault(x => x.Id == grp.Key);
                        if (pDef != null)
                        {
                            foreach (var prod in grp)
                            {
                                prod.ShowPhotometricWeb = showWebs.Value;  
                                change.TrackChanged([prod]);
                            }
                        }
                    }
                    var arrangements = project.GetEntityType<DomainData.Arrangement.Arrangement>();
                    foreach (var arr in arrangements)
                    {
                        if (arr.Settings != null)
                        {
                            // Webs are switched only on arrangements built from a ProductInsert,
                            // and each one is regenerated so that its generated content reflects
                            // the new flag.
                            if (arr.Source is ProductInsert)
                            {
                                arr.Settings.ShowWebs = showWebs.Value;
                                arr.Generate(this.project, null, null, null);
                                change.TrackChanged([arr]);
                            }
                        }
                    }
                }
                // Unlike webs, labels go to every insert and to every arrangement that has
                // settings, whatever its source.
                if (showLabels != null)
                {
                    var prodInserts = project.GetEntityType<ProductInsert>();
                    foreach(var prod in prodInserts)
                    {
                        prod.ShowTag = showLabels.Value;
                        change.TrackChanged([prod]);
                        
                    }
                    var arrangements = project.GetEntityType<DomainData.Arrangement.Arrangement>();
                    foreach (var arr in arrangements)
                    {
                        if (arr.Settings != null)
                        {
                            arr.Settings.ShowProductTags = showLabels.Value;                            
                            arr.Generate(this.project, null, null, null);
                            change.TrackChanged([arr]);
                        }
                    }
                }
                // This step changes only Revit placeholder inserts and also tracks each
                // placeholder's product definition when it can be found.
                if (showRevitLuminaires != null)
                {
                    foreach (var productInsert in project.GetEntityType<ProductInsert>())
                    {
                        if (productInsert.IsRevitPlaceholder)
                        {
                            productInsert.IsVisible = showRevitLuminaires.Value;
                            change.TrackChanged([productInsert]);
                            // A null lookup means the definition is missing; the insert is still
                            // tracked on its own.
                            var prod = project.GetEntity<BaseProductDefinition>(productInsert.ProductDefinitionId);
                            if (prod != null)
                            {
                                change.TrackChanged([prod]);
                            }                                                     
                        }
                    }
                }
                // This step runs after the Revit step and sets IsVisible on every insert,
                // placeholders included, so with revitluminaires=false and luminaires=true the
                // placeholders end up visible.
                if (showLuminaires != null)
                {
                    foreach (var productInsert in project.GetEntityType<ProductInsert>())
                    {
                        productInsert.IsVisible = showLuminaires.Value;
                        change.TrackChanged([productInsert]);
                    }
                    var arrangements = project.GetEntityType<DomainData.Arrangement.Arrangement>();
                    foreach(var arr in arrangements)
                    {
                        if (arr.Settings != null)
                        {
                            // Arrangements without Settings keep their visibility, matching the
                            // filter used for webs and labels.
                            arr.IsVisible = showLuminaires.Value;
                            change.TrackChanged([arr]);
                        }
                    }
                }
                
                // With no tracked entity, nothing is committed and the result reports failure.
                if (change.HasChanges)
                {
                    //coordinator will do the dirty work of making tricky changes
                    var coordinator = new ProductCoordinator(project);
                    // The coordinator must watch the change before CommitChange so that it can act
                    // on the tracked entities when they are committed.
                    coordinator.WatchChange(change);

                    var result = project.CommitChange(change);
                    OnEnded(new DesignerCommandResult
                    {
                        Status = "Luminaire display settings changed",
                        Success = true,
                        Entities = result
                    });
                }
                else { 
                    OnEnded(new DesignerCommandResult
                    {
                        Status = "No changes made",
                        Success = false,
                        Entities = null
                    });
                }
            }
            else
            {
                OnEnded(new DesignerCommandResult
                {
                    Status = "No luminaires to apply",
                    Success = false,
                    Entities = null
                });
            }
        }
        else
        {
            OnEnded(new DesignerCommandResult
            {
                Status = "No luminaires to apply",
                Success = false,
                Entities = null
            });
        }
    }
}
