/*
 * Keeps the display entities generated for drawing entities, keyed by display id and split into
 * main, working and aux models, and records which ids were added or removed since the last draw.
 * AddChanges and RegenDisplayEntities feed it. Removed or changed entities have their display
 * entities disposed and their ids queued as removes. Added or changed drawing entities are then
 * sent through DisplayEntityFactory, and the results go into both the full maps and the
 * pending-add maps. Callers read either the pending adds and removes or the full set, and
 * DrawComplete clears the pending state.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Project;
using Microsoft.Extensions.Logging;

namespace UIDrawing.Controllers
{
    internal class DisplayEntityTracking
    {
        /// <summary>
        /// Full current state of the main model: each display id maps to the list of display
        /// entities stored for it.
        /// </summary>
        private Dictionary<uint, List<Display.Entities.Entity>> AllMainDisplayEntities { get; set; } = [];
        private Dictionary<uint, List<Display.Entities.Entity>> AllWorkingDisplayEntities { get; set; } = [];
        private Dictionary<uint, List<Display.Entities.Entity>> AllAuxDisplayEntities { get; set; } = [];
        /// <summary>
        /// Pending adds since the last DrawComplete, per model. An entry is replaced when the same
        /// id is regenerated, and dropped if that id is removed first.
        /// </summary>
        private Dictionary<uint, List<Display.Entities.Entity>> PartialUpdateMainAdds { get; set; } = [];
        private Dictionary<uint, List<Display.Entities.Entity>> PartialUpdateWorkingAdds { get; set; } = [];
        private Dictionary<uint, List<Display.Entities.Entity>> PartialUpdateAuxAdds { get; set; } = [];
        /// <summary>
        /// Display ids queued for removal since the last DrawComplete. It can hold duplicates,
        /// which GetPartialRemoves filters out.
        /// </summary>
        private List<uint> PartialUpdateRemoves { get; set; } = [];
        private readonly IDisplayIdMap idMap;
        private readonly IDisplayIdMap previewMap;
        private readonly IProgress<ProgressData>? factoryProgress;
        private DisplayEntityFactory entityFactory;
        internal DisplaySettings DisplaySettings { get; set; } = new DisplaySettings();
        /// <summary>
        /// Pending-remove count, duplicates included, at or above which HasPartialUpdates reports
        /// false.
        /// </summary>
        private const int displayRemovePerformanceCutoff = 100;

        /// <summary>
        /// The factory is given the current DisplaySettings object, so assigning the property later
        /// does not reach it until RegenDisplayEntities builds a new factory.
        /// </summary>
        public DisplayEntityTracking(IDisplayIdMap displayIdMap, IDisplayIdMap previewIdMap)
        {
            idMap = displayIdMap;
            previewMap = previewIdMap;
            entityFactory = new DisplayEntityFactory(idMap, previewIdMap, DisplaySettings, null);
        }

        /// <summary>
        /// Keeps the progress reporter so RegenDisplayEntities can pass it to each rebuilt factory.
        /// </summary>
        public DisplayEntityTracking(IDisplayIdMap displayIdMap, IDisplayIdMap previewIdMap, IProgress<ProgressData>? progress)
        {
            idMap = displayIdMap;
            previewMap = previewIdMap;
            factoryProgress = progress;
            entityFactory = new DisplayEntityFactory(idMap, previewIdMap, DisplaySettings, progress);
        }

        internal async Task AddChanges(IEntityChange e)
        {
            // Changed entities go through both passes: here their old display entities are
            // disposed and queued for removal, and below they are regenerated and queued as adds.
            var removedOrChanged = new List<IEntity>();
            removedOrChanged.AddRange(e.GetRemoved());
            removedOrChanged.AddRange(e.GetChanged());

            foreach (var entity in removedOrChanged)
            {
                if (entity is IDrawingEntity drawingEntity)
                {
                    // The id map entry itself is kept; only the display entities and pending adds
                    // for the id are dropped.
                    uint? displayID = idMap.GetDisplayID(drawingEntity.Id);
                    if (displayID != null)
                    {
                        DisposeAndRemove(AllMainDisplayEntities, displayID.Value);
                        DisposeAndRemove(AllWorkingDisplayEntities, displayID.Value);
                        DisposeAndRemove(AllAuxDisplayEntities, displayID.Value);
                        PartialUpdateMainAdds.Remove(displayID.Value);
                        PartialUpdateWorkingAdds.Remove(displayID.Value);
                        PartialUpdateAuxAdds.Remove(displayID.Value);
                        // This is queued even when the id is re-added below, so one id can sit in
                        // both the remove list and the add maps.
                        PartialUpdateRemoves.Add(displayID.Value);
                    }

                    // A block definition drops its own factory entry, and an insert drops the
                    // entry for the definition it references, when it has one.
                    if (drawingEntity is BlockDefinition blockDef)
                    {
                        entityFactory.RemoveBlockDef(blockDef.Id);
                    }
                    else if (drawingEntity is BlockInsert blockInst)
                    {
                        if (blockInst.BlockDefinitionId != null)
                        {
                            entityFactory.RemoveBlockDef((Guid)blockInst.BlockDefinitionId);
                        }
                    }
                }
                else if (entity is BaseProductDefinition product)
                {
                    // Products are looked up by their symbol's id, and the factory entry for that
                    // symbol is dropped only when a display id was found.
                    uint? displayID = idMap.GetDisplayID(product.Symbol.Id);
                    if (displayID != null)
                    {
                        DisposeAndRemove(AllMainDisplayEntities, displayID.Value);
                        DisposeAndRemove(AllWorkingDisplayEntities, displayID.Value);
                        DisposeAndRemove(AllAuxDisplayEntities, displayID.Value);
                        PartialUpdateMainAdds.Remove(displayID.Value);
                        PartialUpdateWorkingAdds.Remove(displayID.Value);
                        PartialUpdateAuxAdds.Remove(displayID.Value);
                        PartialUpdateRemoves.Add(displayID.Value);

                        entityFactory.RemoveBlockDef(product.Symbol.Id);
                    }
                }
            }

            var adds = new List<IDrawingEntity>();
            var addedOrChanged = new List<IEntity>();
            addedOrChanged.AddRange(e.GetAdded());
            addedOrChanged.AddRange(e.GetChanged());

            // Only drawing entities are regenerated, so a product removed or changed above is not
            // added back by this method.
            foreach (IEntity entity in addedOrChanged)
            {
                if (entity is IDrawingEntity drawingEntity)
                {
                    adds.Add(drawingEntity);
                }
            }

            // Generation runs on the thread pool, and the maps are updated only after it
            // completes.
            DisplayEntityResult result = await Task.Run(() =>
            {
                return entityFactory.GenerateDisplayEntities(adds, false);
            });

            foreach (var kvp in result.MainModel)
            {
                // Assigning by key replaces any list already stored for that id.
                AllMainDisplayEntities[kvp.Key] = kvp.Value;
                PartialUpdateMainAdds[kvp.Key] = kvp.Value;
            }
            foreach (var kvp in result.WorkingModel)
            {
                AllWorkingDisplayEntities[kvp.Key] = kvp.Value;
                PartialUpdateWorkingAdds[kvp.Key] = kvp.Value;
            }
            foreach (var kvp in result.AuxModel)
            {
                AllAuxDisplayEntities[kvp.Key] = kvp.Value;
                PartialUpdateAuxAdds[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// True when anything is pending, without the cutoff that HasPartialUpdates applies.
        /// </summary>
        internal bool HasChanges => PartialUpdateMainAdds.Count > 0 || PartialUpdateWorkingAdds.Count > 0 || PartialUpdateAuxAdds.Count > 0 || PartialUpdateRemoves.Count > 0;

        internal bool HasPartialUpdates
        {
            get
            {
                var adds = PartialUpdateMainAdds.Count + PartialUpdateWorkingAdds.Count + PartialUpdateAuxAdds.Count;
                if (adds == 0 && PartialUpdateRemoves.Count == 0) return false;
                // Example: 120 queued removes give false even if they cover only 60 distinct ids,
                // while 99 removes give true.
                if (PartialUpdateRemoves.Count >= displayRemovePerformanceCutoff || adds < 0) return false;
                return true;
            }
        }

        internal List<Display.Entities.Entity> GetPartialMainAdds() => Flatten(PartialUpdateMainAdds);
        internal List<Display.Entities.Entity> GetPartialWorkingAdds() => Flatten(PartialUpdateWorkingAdds);
        internal List<Display.Entities.Entity> GetPartialAuxAdds() => Flatten(PartialUpdateAuxAdds);
        /// <summary>
        /// Concatenates main, then working, then aux entities.
        /// </summary>
        internal List<Display.Entities.Entity> GetPartialAdds() => [.. GetPartialMainAdds(), .. GetPartialWorkingAdds(), .. GetPartialAuxAdds()];

        internal bool HasAllEntities()
        {
            return AllMainDisplayEntities.Count > 0 || AllWorkingDisplayEntities.Count > 0 || AllAuxDisplayEntities.Count > 0;
        }

        internal List<Display.Entities.Entity> GetAllMainEntities() => Flatten(AllMainDisplayEntities);
        internal List<Display.Entities.Entity> GetAllWorkingEntities() => Flatten(AllWorkingDisplayEntities);
        internal List<Display.Entities.Entity> GetAllAuxEntities() => Flatten(AllAuxDisplayEntities);
        internal List<Display.Entities.Entity> GetAllEntities() => [.. GetAllMainEntities(), .. GetAllWorkingEntities(), .. GetAllAuxEntities()];

        internal List<uint> GetPartialRemoves()
        {
            // The same id can be queued twice, for instance when one entity is changed in two
            // AddChanges calls before DrawComplete, so duplicates are dropped here.
            return PartialUpdateRemoves.Distinct().ToList();
        }

        /// <summary>
        /// Clears only the pending state; the full maps are kept.
        /// </summary>
        internal void DrawComplete()
        {
            PartialUpdateRemoves.Clear();
            PartialUpdateMainAdds.Clear();
            PartialUpdateWorkingAdds.Clear();
            PartialUpdateAuxAdds.Clear();
        }

        /// <summary>
        /// Builds entities with the preview flag set, without storing them or touching pending
        /// state. Main, working and aux results are merged into the model list, and the screen
        /// results form the screen list.
        /// </summary>
        internal DisplayList GetPreviewEntities(IList<IDrawingEntity> entities)
        {
            var result = entityFactory.GenerateDisplayEntities(entities, true);
            return new DisplayList([.. result.MainModel.Values.SelectMany(x => x).Concat(result.WorkingModel.Values.SelectMany(x => x)).Concat(result.AuxModel.Values.SelectMany(x => x))], result.Screen.Values.SelectMany(x => x).ToList() ?? []);
        }

        internal void RegenDisplayEntities(DisplaySettings settings, IList<IDrawingEntity> ents)
        {
            DisplaySettings = settings;
            // Captured before ResetSeed clears the map, so every previously tracked id can be
            // queued for removal after regeneration.
            uint[] calculatedDisplayIds = idMap.AllTrackedDisplayIds();
            // Ids restart from the seed, so a regenerated entity can receive an id that is also in
            // the remove list queued below.
            idMap.ResetSeed();
            entityFactory = new DisplayEntityFactory(idMap, previewMap, DisplaySettings, factoryProgress);

            PartialUpdateMainAdds.Clear();
            PartialUpdateWorkingAdds.Clear();
            PartialUpdateAuxAdds.Clear();

            // Disposed before the maps are cleared, because Clear alone does not dispose the
            // entities.
            DisposeAll(AllMainDisplayEntities);
            DisposeAll(AllWorkingDisplayEntities);
            DisposeAll(AllAuxDisplayEntities);

            AllMainDisplayEntities.Clear();
            AllWorkingDisplayEntities.Clear();
            AllAuxDisplayEntities.Clear();

            // Cleared here and refilled with the captured ids after generation, so the list holds
            // exactly the ids tracked before the reset.
            PartialUpdateRemoves.Clear();

            // Runs synchronously, unlike the generation in AddChanges.
            DisplayEntityResult result = entityFactory.GenerateDisplayEntities(ents, false);
            PartialUpdateRemoves.AddRange(calculatedDisplayIds);

            foreach (var kvp in result.MainModel)
            {
                PartialUpdateMainAdds[kvp.Key] = kvp.Value;
                AllMainDisplayEntities[kvp.Key] = kvp.Value;
            }
            foreach (var kvp in result.WorkingModel)
            {
                PartialUpdateWorkingAdds[kvp.Key] = kvp.Value;
                AllWorkingDisplayEntities[kvp.Key] = kvp.Value;
            }
            foreach (var kvp in result.AuxModel)
            {
                PartialUpdateAuxAdds[kvp.Key] = kvp.Value;
                AllAuxDisplayEntities[kvp.Key] = kvp.Value;
            }
        }

        private static void DisposeAndRemove(Dictionary<uint, List<Display.Entities.Entity>> dict, uint id)
        {
            // Does nothing when the id has no entry in that map.
            if (dict.TryGetValue(id, out var list))
            {
                foreach (var e in list) e.Dispose();
                dict.Remove(id);
            }
        }

        private static void DisposeAll(Dictionary<uint, List<Display.Entities.Entity>> dict)
        {
            // Only disposes; the caller clears the map afterwards.
            foreach (var list in dict.Values)
                foreach (var e in list) e.Dispose();
        }

        private static List<Display.Entities.Entity> Flatten(Dictionary<uint, List<Display.Entities.Entity>> entities)
        {
            // Sums the list sizes first so the result is allocated once; for example, lists of 3
            // and 2 entities give a capacity of 5.
            int count = 0;
            foreach (var list in entities.Values) count += list.Count;

            var result = new List<Display.Entities.Entity>(count);
            foreach (var list in entities.Values)
            {
                result.AddRange(list);
            }
            return result;
        }
    }
}
