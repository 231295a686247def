namespace Warp.Import
{
    using Autodesk.Revit.DB;
    using Microsoft.Extensions.Logging;
    using Revit.Utilities.Revit;
    using Revit.Utilities.Visual;
    using Revit.Utilities.Warp.Storage;
    using System.Text;
    using Turbolift.WarpClasses;
    using VisualRevitAddin.Core.Warp;

    /// <summary>
    /// Lifecycle of a schedule scene's fixtures table.
    /// 
    /// A native schedule of the lighting-fixtures category. It is tied to its scenes by a tag made
    /// from the schedule's unique id. A shared exclusion parameter on each luminaire lists the tags of
    /// the schedules that leave it out, and each schedule filters out the rows carrying its own tag.
    /// Unless Revit geometry is included, a "Visual Luminaire" filter keeps only Visual luminaires.
    /// </summary>
    public static class ScheduleScenes
    {
        /// <summary>
        /// The shared parameter whose contents lists the tags of the scene schedules that leave this
        /// luminaire out.
        /// </summary>
        public const string ExclusionParameterName = "Visual Schedule Exclusions";
        /// <summary>
        /// What the save action adds to the undo history.
        /// </summary>
        public const string CreateTransaction = "Create Visual Lighting Schedule";
        /// <summary>
        /// What a tag refresh adds to the undo history.
        /// </summary>
        public const string RefreshTransaction = "Update Visual Lighting Schedules";
        /// <summary>
        /// Reads a schedule's settings. Returns null for anything that is not one of ours.
        /// </summary>
        public static ViewSceneSettings Read(ViewSchedule schedule) => schedule is null
            ? null
            : DocumentStorage.RetrieveViewSceneSettings(schedule);
        /// <summary>
        /// Creates the schedule and fills in the exclusions.
        /// </summary>
        public static ViewSchedule Create(
            Document doc,
            WarpDesignerDocument designerDoc,
            string name,
            IReadOnlyCollection<Guid> sceneIds,
            bool includeRevit,
            ILogger logger)
        {
            ViewSchedule schedule = null!;
            RevitTransaction.Run(doc, CreateTransaction, () =>
            {
                SharedParameterElement exclusions = EnsureExclusionParameter(doc, logger);
                schedule = ViewSchedule.CreateSchedule(
                    doc, RevitIdHelper.FromBuiltInCategory(BuiltInCategory.OST_LightingFixtures));
                schedule.Name = UniqueName(doc, name);
                ScheduleDefinition definition = schedule.Definition;
                IList<SchedulableField> fields = definition.GetSchedulableFields();
                ScheduleField? field(Func<SchedulableField, bool> match)
                {
                    var found = fields.FirstOrDefault(match);
                    return found is null ? null : definition.AddField(found);
                }
                var typeFrame = field(@field => @field.ParameterId == new ElementId(
                    BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM));
                field(@field => @field.ParameterId == new ElementId(BuiltInParameter.RBS_ELEMENT_NAME));
                field(@field => @field.FieldType == ScheduleFieldType.Count);
                if (typeFrame is not null)
                    definition.AddSortGroupField(new ScheduleSortGroupField(typeFrame.FieldId));
                // Not itemized, with the Count field, so each row is one type with its quantity.
                definition.IsItemized = false;
                var scene = field(field => exclusions is not null
                    && field.ParameterId == exclusions.Id);
                // If the exclusion field is missing, no tag filter is added and the schedule shows
                // every fixture.
                if (scene is not null)
                {
                    // A filter needs its field in the definition. Hiding it keeps the tag column
                    // out of the table.
                    scene.IsHidden = true;
                    // Tags are bracketed and fixed in length, so a tag can match only a whole
                    // entry in the concatenated parameter value, never a piece spanning two tags.
                    definition.AddFilter(new ScheduleFilter(scene.FieldId, ScheduleFilterType.NotContains, Tag(schedule)));
                }
                if (!includeRevit)
                {
                    var kind = field(@field => @field.GetName(doc) == "Visual Luminaire");
                    if (kind is not null)
                    {
                        kind.IsHidden = true;
                        // If no "Visual Luminaire" field exists, no filter is added and Revit
                        // luminaires stay in.
                        definition.AddFilter(new ScheduleFilter(kind.FieldId, ScheduleFilterType.Equal, 1));
                    }
                }
                SetPhase(doc, schedule, includeRevit);
                // These stored settings are what Read finds. Without them RefreshExclusions would
                // skip this schedule and its rows would never be tagged.
                DocumentStorage.StoreViewSceneSettings(schedule, new ViewSceneSettings
                {
                    SceneIds = sceneIds.ToArray(),
                    IncludeRevit = includeRevit,
                    CalculationMode = "Hide Result",
                });
            }, logger, false);

            // This runs after the create transaction, so the collector finds the new schedule with
            // its stored settings. It writes in a separate undo step.
            RefreshExclusions(doc, designerDoc, logger);
            return schedule;
        }
        /// <summary>
        /// Sets the exclusion parameter on every Visual luminaire instance to the tags of the scene
        /// schedules that leave it out. Returns the number of parameters written.
        /// 
        /// The schedules are found in the document, so no window needs to be open.
        /// </summary>
        public static int RefreshExclusions(Document doc, WarpDesignerDocument designerDoc, ILogger logger)
        {
            if (doc is null || designerDoc?.LuminaireDefinitions is null)
                return 0;
            var schedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(schedule => !schedule.IsTemplate)
                .Select(schedule => (schedule, scenes: Read(schedule)))
                .Where(entry => entry.scenes is not null)
                .ToList();
            // With no scene schedules, nothing is written and existing parameter values stay as
            // they are.
            if (schedules.Count is 0)
                return 0;
            var revitOnlyScenes = new Dictionary<Guid, HashSet<Guid>>();
            // With no scenes, no definition is included anywhere, so every schedule's tags go on
            // every Visual luminaire.
            foreach (var scene in designerDoc.SceneDefinitions ?? [])
            {
                var included = scene.IncludedLuminaireDefinitionSettings?.Keys ?? Enumerable.Empty<Guid>();
                foreach (var definitionId in included)
                {
                    if (!revitOnlyScenes.TryGetValue(definitionId, out var scenes))
                        revitOnlyScenes[definitionId] = scenes = [];
                    scenes.Add(scene.Id);
                }
            }
            // Revit-geometry definitions are never written, so their instances carry no tags and
            // no tag filter removes them.
            var luminaireDefinitionIds = designerDoc.LuminaireDefinitions
                .Where(definition => definition is not null && !LuminaireDefinitionRules.IsRevitGeometry(definition))
                .Select(definition => definition.Guid)
                .ToHashSet();
            var writes = new List<(Parameter parameter, string value)>();
            // One entry per Visual luminaire definition, whichever instances it maps to.
            foreach (var entry in Importer.GetExistingLuminaireFilters(designerDoc))
            {
                if (!luminaireDefinitionIds.Contains(entry.Key))
                    continue;
                var filter = entry.Value?.GetElementFilter();
                if (filter is null)
                    continue;
                revitOnlyScenes.TryGetValue(entry.Key, out var revitOnlyIds);
                // A schedule leaves this definition out unless one of its scenes includes it. With
                // no including scene at all, every schedule's tag is written. Example: schedule A
                // has scenes {s1}, B has {s2}, and the definition is in s1 only, so the value is
                // B's tag alone.
                var value = string.Concat(schedules.Where(entry => revitOnlyIds is null
                    || !revitOnlyIds.Overlaps(entry.scenes!.SceneIds ?? [])).Select(entry => Tag(entry.schedule)));
                foreach (var element in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_LightingFixtures)
                    .WhereElementIsNotElementType().WherePasses(filter))
                {
                    var parameter = element.LookupParameter(ExclusionParameterName);
                    if (parameter is null || parameter.IsReadOnly)
                        continue;
                    // Only values that differ are queued, treating a missing string as empty. An
                    // unchanged model then queues nothing and opens no transaction.
                    if ((parameter.AsString() ?? string.Empty) != value)
                        writes.Add((parameter, value));
                }
            }
            if (writes.Count is 0)
                return 0;
            try
            {
                // All writes share one transaction. On failure the count returned is 0, not a
                // partial count.
                RevitTransaction.Run(doc, RefreshTransaction, () =>
                {
                    foreach (var (parameter, value) in writes)
                        parameter.Set(value);
                }, logger, false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                logger?.LogWarning(ex, "[Schedules] Could not update {Count} Visual luminaire schedule rows",
                    writes.Count);
                return 0;
            }
            logger?.LogInformation("[Schedules] Updated {Count} Visual luminaires across {Schedules} scene schedule(s)",
                writes.Count, schedules.Count);
            return writes.Count;
        }
        /// <summary>
        /// A short bracketed hash of the schedule's unique id.
        /// </summary>
        public static string Tag(ViewSchedule schedule)
        {
            byte[] hash = System.Security.Cryptography.SHA1.HashData(
                System.Text.Encoding.UTF8.GetBytes(schedule.UniqueId));
            // The tag is the first 4 SHA-1 bytes as 8 hex digits, 10 characters with brackets. The
            // same unique id always gives the same tag, so a tag stays valid across sessions.
            return $"[{string.Concat(hash.Take(4).Select(b => b.ToString("x2")))}]";
        }
        /// <summary>
        /// Sets the schedule's phase from the stored lighting design or export phase, when there is
        /// one, and its phase filter.
        /// </summary>
        static void SetPhase(Document doc, ViewSchedule schedule, bool includeRevit)
        {
            // The lighting design phase takes precedence over the export phase.
            var phaseId = DocumentStorage.RetrieveLightingDesignPhaseIdFromDataStorage(doc)
                ?? DocumentStorage.RetrieveExportPhaseIdFromDataStorage(doc);
            // A stored id that no longer resolves to a Phase is ignored, leaving the schedule's
            // default phase.
            if (phaseId is { } id && doc.GetElement(RevitIdHelper.FromLong(id)) is Phase)
            {
                schedule.get_Parameter(BuiltInParameter.VIEW_PHASE)?.Set(RevitIdHelper.FromLong(id));
            }

            if (SceneVisibilityHelper.ResolvePhaseFilter(doc, !includeRevit) is { } phaseFilter)
            {
                schedule.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER)?.Set(phaseFilter.Id);
            }
        }
        /// <summary>
        /// Binds the parameter to the lighting fixtures category, on the individual fixtures.
        /// </summary>
        static SharedParameterElement? EnsureExclusionParameter(Document doc, ILogger logger)
        {
            var existing = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement))
                .Cast<SharedParameterElement>()
                .FirstOrDefault(parameter => parameter.Name == ExclusionParameterName);
            // An element that exists but is unbound is not reused. The definition is bound again
            // from the shared parameter file.
            if (existing is not null && doc.ParameterBindings.Contains(existing.GetDefinition()))
                return existing;

            var file = VisualLightingSharedParameter.RequireWritableSharedParameterFile(logger);
            var group = VisualLightingSharedParameter.GetOrCreateGroup(file, "Visual Lighting", logger);
            var options = new ExternalDefinitionCreationOptions(ExclusionParameterName, SpecTypeId.String.Text)
            {
                Description = "Scene schedules created by Visual Lighting that leave this luminaire out.",
            };
            var definition = VisualLightingSharedParameter.GetOrCreateDefinition(
                file, group, ExclusionParameterName, options, logger);
            var categories = new CategorySet();
            categories.Insert(doc.Settings.Categories.get_Item(BuiltInCategory.OST_LightingFixtures));
            // An instance binding gives each fixture its own value, which the per-definition tags
            // need.
            doc.ParameterBindings.Insert(definition, doc.Application.Create.NewInstanceBinding(categories),
                GroupTypeId.Data);
            // The element is looked up again after binding. It can still be null, and callers then
            // skip the tag filter.
            return new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement))
                .Cast<SharedParameterElement>()
                .FirstOrDefault(parameter => parameter.Name == ExclusionParameterName);
        }
        /// <summary>
        /// The given name, or a default, with " (2)" style suffixes until it is free.
        /// </summary>
        static string UniqueName(Document doc, string? name)
        {
            var stem = string.IsNullOrWhiteSpace(name) ? "Lighting Fixture Schedule" : name.Trim();
            // Templates count as taken too, and names compare case-insensitively.
            var taken = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule))
                .Select(element => element.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(stem))
                return stem;
            var suffix = 2;
            // Takes the first free suffix from 2. With "Lobby" and "Lobby (3)" taken, this gives
            // "Lobby (2)".
            while (taken.Contains($"{stem} ({suffix})"))
                suffix++;
            return $"{stem} ({suffix})";
        }
    }
}
