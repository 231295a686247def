/*
 * Manages the project's lighting scenes. Each SceneDefinition lists the product definitions it
 * includes, each with its LuminaireParameters, and the calc areas it includes, while one
 * SceneSettings entity records which scene is active. Each public edit marks the affected entities
 * on an EntityChange and commits it through the project. The private helpers build partial changes
 * and return them, so callers can merge them into one commit. When the active scene is switched or
 * edited, product inserts, arrangements, grids and paths are shown or hidden to match the scene.
 * UpdateActiveScene and InitializeGrids adjust a pending change before it is committed.
 */
using DomainData.Scene;
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainData.Entity;
using DomainData.Entity.Products;
using static DomainData.Calc.Point;
using DomainData.Arrangement;

namespace DomainLogic.Services
{
    public class SceneController
    {
        /// <summary>
        /// Source of every entity lookup and the only place changes are committed.
        /// </summary>
        private readonly IProjectData project;

        public SceneController(IProjectData data)
        {
            project = data;
        }

        /// <summary>
        /// Returns the existing default scene if there is one, so repeated calls commit nothing.
        /// Otherwise it builds a default scene that includes every product definition and every
        /// calculated grid and path. It then makes that scene active, points each included area at
        /// it, and commits everything as one change that cannot be undone.
        /// </summary>
        public SceneDefinition CreateDefaultScene()
        {
            SceneDefinition? existingDefault = project.GetEntityType<SceneDefinition>().FirstOrDefault(x => x.IsDefault);
            if (existingDefault != null)
                return existingDefault;

            SceneDefinition scene = SceneDefinition.CreateScene("Default", true);

            // Every definition starts with a fresh LuminaireParameters, so the default scene
            // initially shows all products.
            BaseProductDefinition[] defs = project.GetEntityType<BaseProductDefinition>().ToArray();
            Dictionary<Guid, LuminaireParameters> luminaireParams = [];
            foreach (BaseProductDefinition def in defs)
            {
                luminaireParams[def.Id] = new();
            }
            scene.UpdateLuminaireSettings(luminaireParams);

            // Only grids and paths in the Calculated state end up in the default scene and get its
            // displayed scene set below.
            ICalcArea[] calcAreas = GetAllCalcAreas();
            List<Guid> calcIds = calcAreas.Select(x => x.Id).ToList();
            scene.UpdateCalcAreas(calcIds);

            // Marked not undoable, so creating the default scene cannot be reversed by an undo.
            EntityChange change = new("Default Scene")
            {
                IsUndoable = false
            };
            // SceneSettings is created here if the project has none yet; otherwise the existing
            // one is repointed and tracked as changed.
            SceneSettings? settings = project.GetEntityType<SceneSettings>().FirstOrDefault();
            if (settings == null)
            {
                settings = new SceneSettings { ActiveScene = scene.Id };
                change.TrackAdded(settings);
            }
            else
            {
                settings.ActiveScene = scene.Id;
                change.TrackChanged([settings]);
            }

            // Each included area records the scene and its DisplayedValues so it shows results for
            // that scene.
            foreach (ICalcArea area in calcAreas)
            {
                area.SetActiveScene(scene.Id, scene.DisplayedValues);
                change.TrackChanged([area]);
            }

            // The scene is tracked in the same change as the settings and areas that reference its
            // Id, so all of them are committed together.
            change.TrackAdded(scene);
            project.CommitChange(change);

            return scene;
        }

        /// <summary>
        /// Runs on a pending change. Only when the change adds a calc area, it finds the default
        /// scene, first in the project and then among the entities added by this same change. Each
        /// added grid and path is then pointed at that scene. The same change instance is returned;
        /// if no default scene exists, the change is returned untouched.
        /// </summary>
        public static EntityChange InitializeGrids(EntityChange change, IProjectData data)
        {
            if (change.GetAdded().OfType<ICalcArea>().Any())
            {
                SceneDefinition? scene  = data.GetEntityType<SceneDefinition>().FirstOrDefault(x => x.IsDefault);
                // The fallback covers a default scene that is being added in the same change as
                // the grids, before either exists in the project.
                scene ??= change.GetAdded().OfType<SceneDefinition>().FirstOrDefault(x => x.IsDefault);

                if (scene != null)
                {
                    IEnumerable<CalcGrid> grids = change.GetAdded().OfType<CalcGrid>();
                    IEnumerable<CalcPath> paths = change.GetAdded().OfType<CalcPath>();
                    // Only CalcGrid and CalcPath instances are handled; other ICalcArea types
                    // among the added entities are not touched.
                    foreach (ICalcArea calcArea in grids.Cast<ICalcArea>().Concat(paths.Cast<ICalcArea>()))
                    {
                        calcArea.SetActiveScene(scene.Id, scene.DisplayedValues);
                        change.TrackAdded([calcArea]);
                    }
                }
            }
            return change;
        }

        /// <summary>
        /// Returns grids first, then paths, both limited to the Calculated state.
        /// </summary>
        private ICalcArea[] GetAllCalcAreas()
        {
            IEnumerable<CalcGrid> grids = project.GetEntityType<CalcGrid>().Where(
                x => x.State == CalcGrid.CalculationState.Calculated);
            IEnumerable<CalcPath> paths = project.GetEntityType<CalcPath>().Where(
                x => x.State == CalcGrid.CalculationState.Calculated);
            return grids.Cast<ICalcArea>().Concat(paths.Cast<ICalcArea>()).ToArray();
        }

        public bool HasScenes()
        {
            return project.GetEntityType<SceneDefinition>().Any();
        }

        /// <summary>
        /// Names are compared case-insensitively, so adding "night" when "Night" exists throws. The
        /// new scene is created as non-default and is not made active.
        /// </summary>
        public SceneDefinition AddScene(string name, bool undoable = true, CalcValueType displayValues = CalcValueType.Illuminance, bool isOutdoor = false)
        {
            if (project.GetEntityType<SceneDefinition>().Any(
                x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"A scene with the name {name} already exists.");
            }

            SceneDefinition scene = SceneDefinition.CreateScene(name, false, displayValues, isOutdoor);
            EntityChange change = new("Add Scene " + name)
            {
                IsUndoable = undoable
            };
            change.TrackAdded(scene);
            project.CommitChange(change);

            return scene;
        }

        /// <summary>
        /// Swaps in the supplied scene for any scene with exactly the same name, matched
        /// case-sensitively, by removing the old one and adding the new one in one commit. If no
        /// scene has that name, the supplied scene is simply added. The default is not undoable.
        /// </summary>
        public void RestoreScene(SceneDefinition scene, bool undoable = false)
        {
            EntityChange change = new("Restore Scene " + scene.Name)
            {
                IsUndoable = undoable
            };
            SceneDefinition? original = project.GetEntityType<SceneDefinition>().FirstOrDefault(x => x.Name == scene.Name);
            if (original != null)
                change.TrackRemoved([original]);
            
            change.TrackAdded(scene);
            project.CommitChange(change);
        }

        /// <summary>
        /// An unknown id is ignored, and removing the default scene throws. If the removed scene
        /// was active, the active scene falls back to the default scene in the same commit.
        /// </summary>
        public void RemoveScene(Guid sceneId)
        {
            SceneDefinition? scene = project.GetEntity<SceneDefinition>(sceneId);
            if (scene == null)
                return;
            if (scene.IsDefault)
                throw new InvalidOperationException("Cannot remove default scene");

            EntityChange change = new("Remove Scene " + scene.Name);
            SceneSettings? settings = project.GetEntityType<SceneSettings>().FirstOrDefault();
            if (settings != null && settings.ActiveScene == sceneId)
            {
                SceneDefinition? defs = project.GetEntityType<SceneDefinition>().FirstOrDefault(
                    x => x.IsDefault);
                if (defs != null)
                {
                    settings.ActiveScene = defs.Id;
                    change.TrackChanged([settings]);
                }
            }
            change.TrackRemoved([scene]);
            project.CommitChange(change);
        }

        /// <summary>
        /// Descending on IsDefault puts the default scene first, because true sorts after false;
        /// the remaining scenes follow by name.
        /// </summary>
        public SceneDefinition[] GetScenes()
        {
            return project.GetEntityType<SceneDefinition>().OrderByDescending(x => x.IsDefault)
                .ThenBy(x => x.Name).ToArray();
        }

        /// <summary>
        /// Makes the given scene active and returns the committed change. Visibility is recomputed
        /// only when the active id actually changes or settings have to be created. Selecting the
        /// already active scene therefore commits a change with no tracked entities. Change
        /// watchers are turned off for this change.
        /// </summary>
        public IEntityChange SetActiveScene(Guid sceneId)
        {
            SceneDefinition? scene = project.GetEntity<SceneDefinition>(sceneId);
            if ( scene == null)
            {
                throw new InvalidOperationException("Scene not found");
            }
            
            SceneSettings? settings = project.GetEntityType<SceneSettings>().FirstOrDefault();
            EntityChange change = new("Set Active Scene " + scene.Name) { ApplyChangeWatchers = false };
            if (settings == null)
            {
                settings = new SceneSettings { ActiveScene = scene.Id };
                change.TrackAdded(settings);
            }
            else
            {
                if (settings.ActiveScene != sceneId)
                {
                    settings.ActiveScene = scene.Id;
                    change.TrackChanged([settings]);
                }
            }

            // HasChanges is true only if the settings were added or repointed above, which avoids
            // a full visibility pass on a no-op selection.
            if (change.HasChanges)
            {
                EntityChange ents = UpdateEntsForScene(scene);
                change.MergeChange(ents);
            }

            return project.CommitChange(change);
        }

        /// <summary>
        /// Returns null when there is no settings entity, when no scene is set as active, or when
        /// the project lookup finds no scene for the stored id.
        /// </summary>
        public SceneDefinition? GetActiveScene()
        {
            SceneSettings? settings = project.GetEntityType<SceneSettings>().FirstOrDefault();
            if (settings == null)
                return null;
            if (settings.ActiveScene == null)
                return null;
            return project.GetEntity<SceneDefinition>(settings.ActiveScene.Value);
        }

        /// <summary>
        /// Prefers a SceneSettings found among the pending change's changed entities over the
        /// stored one. This way an active scene chosen in the same change is respected before it is
        /// committed.
        /// </summary>
        private SceneDefinition? GetActiveScene(IEntityChange change)
        {
            SceneSettings? settings = project.GetEntityType<SceneSettings>().FirstOrDefault();
            SceneSettings? changed = change.GetChanged().OfType<SceneSettings>().FirstOrDefault();
            if (changed != null)
            {
                settings = changed;
            }
            if (settings == null)
                return null;
            if (settings.ActiveScene == null)
                return null;
            return project.GetEntity<SceneDefinition>(settings.ActiveScene.Value);
        }

        /// <summary>
        /// Replaces the scene's luminaire settings and calc area list. Visibility is recalculated
        /// only when this scene is the active one; the scene itself is always tracked as changed.
        /// </summary>
        public IEntityChange UpdateScene(Guid id, Dictionary<Guid, LuminaireParameters> luminaireSettings, List<Guid> calcAreas)
        {
            SceneDefinition? scene = project.GetEntity<SceneDefinition>(id);
            if (scene == null)
            {
                throw new InvalidOperationException("Scene not found");
            }
            EntityChange change = new("Update Scene " + scene.Name);


            scene.UpdateLuminaireSettings(luminaireSettings);
            scene.UpdateCalcAreas(calcAreas);

            SceneSettings? settings = project.GetEntityType<SceneSettings>().FirstOrDefault();
            if (settings != null && settings.ActiveScene == id)
            {
                EntityChange entitychange = UpdateEntsForScene(scene);
                change.MergeChange(entitychange);
            }

            change.TrackChanged([scene]);

            return project.CommitChange(change);
        }

        /// <summary>
        /// The duplicate check skips the scene itself, so a case-only rename such as "night" to
        /// "Night" is allowed. The description is built before UpdateName, so it records the old
        /// name.
        /// </summary>
        public void UpdateSceneName(Guid id, string name)
        {
            SceneDefinition? scene = project.GetEntity<SceneDefinition>(id);
            if (scene == null)
            {
                throw new InvalidOperationException("Scene not found");
            }
            if (project.GetEntityType<SceneDefinition>().Any(
                x => x.Id != id && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"A scene with the name {name} already exists.");
            }
            EntityChange change = new("Update Scene Name " + scene.Name + " to " + name);
            scene.UpdateName(name);
            change.TrackChanged([scene]);

            project.CommitChange(change);
        }

        /// <summary>
        /// Keeps scene membership in step with a pending change. Added definitions, grids and paths
        /// join only the active scene. Removed ids are stripped from every scene. Merged changes
        /// are added to the incoming change, which is returned. If no active scene can be resolved,
        /// nothing is done, removals included.
        /// </summary>
        internal IEntityChange UpdateActiveScene(IEntityChange change)
        {
            SceneDefinition? active = GetActiveScene(change);
            if (active == null)
                return change;

            Guid[] addedLuminaires = change.GetAdded().OfType<BaseProductDefinition>().Select(b => b.Id).ToArray();
            Guid[] addedGrids = change.GetAdded().OfType<CalcGrid>().Select(b => b.Id).ToArray();
            Guid[] addedPaths = change.GetAdded().OfType<CalcPath>().Select(b => b.Id).ToArray();

            Guid[] removedLuminaires = change.GetRemoved().OfType<BaseProductDefinition>().Select(b => b.Id).ToArray();
            Guid[] removedGrids = change.GetRemoved().OfType<CalcGrid>().Select(b => b.Id).ToArray();
            Guid[] removedPaths = change.GetRemoved().OfType<CalcPath>().Select(b => b.Id).ToArray();
            if (addedLuminaires.Any())
            {
                EntityChange? addLumCheck = AddLuminaireToActiveScene(active, addedLuminaires);
                if (addLumCheck != null)
                    change.MergeChange(addLumCheck);
            }

            if (addedGrids.Any())
            {
                EntityChange? addCalcCheck = AddCalcAreaToActiveScene(active, addedGrids);
                if (addCalcCheck != null)
                    change.MergeChange(addCalcCheck);
            }
            if (addedPaths.Any())
            {
                EntityChange? addCalcCheck = AddCalcAreaToActiveScene(active, addedPaths);
                if (addCalcCheck != null)
                    change.MergeChange(addCalcCheck);
            }

            // Removals loop over all scenes, not just the active one, so no scene keeps an id
            // whose entity is gone.
            foreach (SceneDefinition sc in project.GetEntityType<SceneDefinition>())
            {
                if (removedLuminaires.Any())
                {
                    EntityChange? remLumCheck = RemoveEntityFromScene(sc, removedLuminaires);
                    if (remLumCheck != null)
                        change.MergeChange(remLumCheck);
                }
                if (removedGrids.Any())
                {
                    EntityChange? remGridCheck = RemoveEntityFromScene(sc, removedGrids);
                    if (remGridCheck != null)
                        change.MergeChange(remGridCheck);
                }
                if (removedPaths.Any())
                {
                    EntityChange? remPathCheck = RemoveEntityFromScene(sc, removedPaths);
                    if (remPathCheck != null)
                        change.MergeChange(remPathCheck);
                }
            }

            return change;
        }

        /// <summary>
        /// Only ids not already present are added, so existing parameters are kept. A change is
        /// returned even when nothing was added, because active is non-null here.
        /// </summary>
        private EntityChange? AddLuminaireToActiveScene(SceneDefinition active, Guid[] luminaireDefIds)
        {
            if (active == null)
                return null;

            EntityChange change = new("Add Luminaire Definition to Scene " + active.Name);
            foreach (Guid id in luminaireDefIds)
            {
                if (!active.IncludedLuminaireDefinitionSettings.ContainsKey(id))
                {
                    active.IncludedLuminaireDefinitionSettings[id] = new LuminaireParameters();
                    change.TrackChanged([active]);
                }
            }

            return change;
        }

        /// <summary>
        /// Same pattern for calc area ids: duplicates are skipped and the scene is tracked once per
        /// newly added id.
        /// </summary>
        private EntityChange? AddCalcAreaToActiveScene(SceneDefinition active, Guid[] calcAreaIds)
        {
            if (active == null)
                return null;

            EntityChange change = new("Add calc area to Scene " + active.Name);
            foreach (Guid id in calcAreaIds)
            {
                if (!active.IncludedCalcAreas.Contains(id))
                {
                    active.IncludedCalcAreas.Add(id);
                    change.TrackChanged([active]);
                }
            }

            return change;
        }

        /// <summary>
        /// Each id is checked against the calc areas first and then against the luminaire settings,
        /// so one list can hold either kind. Returns null when nothing was removed, which lets
        /// callers skip the merge.
        /// </summary>
        private static EntityChange? RemoveEntityFromScene(SceneDefinition? scene, Guid[] entityIds)
        {
            if (scene == null)
                return null;

            EntityChange change = new("Update scene " + scene.Name);
            bool changed = false;
            foreach (Guid id in entityIds)
            {
                if (scene.IncludedCalcAreas.Contains(id))
                {
                    scene.IncludedCalcAreas.Remove(id);
                    changed = true;
                }
                else if (scene.IncludedLuminaireDefinitionSettings.ContainsKey(id))
                {
                    scene.IncludedLuminaireDefinitionSettings.Remove(id);
                    changed = true;
                }
            }
            if (changed)
            {
                change.TrackChanged([scene]);
            }
            else
            {
                return null;
            }

            return change;
        }

        /// <summary>
        /// Builds a flat view of the active scene, falling back to the default scene when no id is
        /// set or the stored id finds no scene. Parameters are resolved per location through each
        /// location's ProductDefinitionId. For example, if definition D has parameters P and
        /// locations L1 and L2 use D, the result is L1 to P and L2 to P.
        /// </summary>
        public SceneData? GetActiveSceneData()
        {
            SceneSettings? settings = project.GetEntityType<SceneSettings>().FirstOrDefault();
            if (settings == null)
                return null;

            SceneDefinition? scene = null;
            if (settings.ActiveScene.HasValue)
            {
                scene = project.GetEntity<SceneDefinition>(settings.ActiveScene.Value);
            }

            scene ??= project.GetEntityType<SceneDefinition>().FirstOrDefault(
                x => x.IsDefault);

            if (scene == null)
                return null;

            Dictionary<Guid, LuminaireParameters> lumDefs = (from lumDef in project.GetEntityType<BaseProductDefinition>()
                                                             where scene.IncludedLuminaireDefinitionSettings.ContainsKey(lumDef.Id)
                                                             select lumDef).ToDictionary(x => x.Id, x => scene.IncludedLuminaireDefinitionSettings[x.Id]);

            // Only CalcGrid ids are listed here; CalcPath ids included in the scene do not appear
            // in the result.
            List<Guid> calcAreas = project.GetEntityType<CalcGrid>().Where(
                x => scene.IncludedCalcAreas.Contains(x.Id)).Select(x => x.Id).ToList();

            Dictionary<Guid, LuminaireParameters> locations = ProductSchedule.GetAllLocations(project)
                .Where(x => lumDefs.ContainsKey(x.ProductDefinitionId)).ToDictionary(
                    x => x.Id, y => lumDefs[y.ProductDefinitionId]);

            return new SceneData
            {
                Id = scene.Id,
                Name = scene.Name,
                IncludedLuminaireLocations = locations,
                IncludedCalcAreas = calcAreas
            };
        }

        /// <summary>
        /// Builds, without committing, the visibility updates for the given scene; a null scene
        /// yields an empty change. Only entities whose state differs are tracked, so applying a
        /// scene that already matches produces no entries.
        /// </summary>
        private EntityChange UpdateEntsForScene(SceneDefinition? active)
        {
            EntityChange change = new EntityChange("Update Entities for Scene");
            if (active != null)
            {
                foreach (IGrouping<Guid, ProductInsert> byDef in project.GetEntityType<ProductInsert>().GroupBy(x => x.ProductDefinitionId))
                {
                    bool keep = active.IncludedLuminaireDefinitionSettings.ContainsKey(byDef.Key);
                    foreach (ProductInsert ins in byDef)
                    {
                        if (ins.IsVisible != keep)
                        {
                            ins.IsVisible = keep;
                            change.TrackChanged([ins]);
                        }
                    }
                }

                // Arrangements follow the visibility of their source insert's definition;
                // arrangements whose Source is not a ProductInsert are left alone.
                foreach (Arrangement arrang in project.GetEntityType<Arrangement>())
                {
                    if (arrang.Source is ProductInsert ins)
                    {
                        bool keep = active.IncludedLuminaireDefinitionSettings.ContainsKey(ins.ProductDefinitionId);
                        if (arrang.IsVisible != keep)
                        {
                            arrang.IsVisible = keep;
                            change.TrackChanged([arrang]);
                        }
                    }
                }
                foreach (CalcGrid cgrid in project.GetEntityType<CalcGrid>())
                {
                    bool keep = active.IncludedCalcAreas.Contains(cgrid.Id);
                    // A grid is also updated when only its DisplayedScene differs, so hidden grids
                    // still end up pointing at the active scene.
                    if (cgrid.IsVisible != keep || cgrid.DisplayedScene != active.Id)
                    {
                        cgrid.IsVisible = keep;
                        cgrid.SetActiveScene(active.Id, active.DisplayedValues);
                        change.TrackChanged([cgrid]);
                    }
                }
                foreach (CalcPath cpath in project.GetEntityType<CalcPath>())
                {
                    bool keep = active.IncludedCalcAreas.Contains(cpath.Id);
                    if (cpath.IsVisible != keep || cpath.DisplayedScene != active.Id)
                    {
                        cpath.IsVisible = keep;
                        cpath.SetActiveScene(active.Id, active.DisplayedValues);
                        change.TrackChanged([cpath]);
                    }
                }
            }

            return change;
        }

        /// <summary>
        /// Counts scenes that include at least one calc area or definition and stops at the second.
        /// For example, a populated default scene plus an empty scene gives false.
        /// </summary>
        public bool MultipleScenesUsed()
        {
            SceneDefinition[] scenes = GetScenes();
            int numUsed = 0;
            foreach (SceneDefinition scene in scenes)
            {
                if (scene.IncludedCalcAreas.Any() || scene.IncludedLuminaireDefinitionSettings.Any())
                {
                    numUsed++;
                    if (numUsed > 1)
                        return true;
                }
            }
            return false;
        }
    }
}
