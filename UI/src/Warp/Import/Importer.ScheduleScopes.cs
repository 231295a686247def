/*
 * Nested state holders for the import code, each grouping the values that one step reads and the
 * small checks run against them. DeletedLuminaireScope flags luminaires as exported and can
 * restamp their creation phase. ScheduleImportScope first loads a family symbol with
 * LoadFamilySymbol, which must succeed before BuildSchedule runs because placement uses that
 * symbol. BuildSchedule then replaces any earlier schedule, binds shared text parameters to
 * Generic Model instances, places one instance per data row and creates a schedule filtered on a
 * hidden marker field. The remaining scopes answer visibility and placement questions about
 * filters, scenes and views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Extensions;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Warp.Storage;
using VelreBex.Revit;
using Turbolift.WarpClasses;
using VisualRevitAddin.Core.Warp;

namespace Warp.Import
{
    public static partial class Importer
    {

        /// <summary>
        /// Holds luminaires to flag as exported, plus an optional phase to write into each one's
        /// creation phase; deletedLuminaires must be set before MarkDeletedLuminaires runs.
        /// </summary>
        private sealed class DeletedLuminaireScope
        {
            public List<FamilyInstance> deletedLuminaires;
            public ElementId phaseId;

            internal void MarkDeletedLuminaires()
            {
                foreach (FamilyInstance luminaire in deletedLuminaires)
                {
                    LuminaireStorage.StoreExportedStatus(luminaire, true);

                    // A null phaseId leaves every phase untouched, and a missing or read-only
                    // phase parameter is skipped without a warning.
                    if (phaseId != null)
                    {
                        Parameter phaseParameter = luminaire.get_Parameter(BuiltInParameter.PHASE_CREATED);
                        if (phaseParameter != null && !phaseParameter.IsReadOnly)
                        {
                            phaseParameter.Set(phaseId);
                        }
                    }
                }
            }
        }

        private sealed class ViewBaselineScope
        {
            public View view;
            public ViewSceneBaseline baseline;
        }

        private sealed class AppliedFilterScope
        {
            public HashSet<long> appliedIds;
            public ViewBaselineScope viewScope;

            /// <summary>
            /// True only when the filter id is in appliedIds and also in the baseline's managed
            /// filters, so viewScope and its baseline must both be set.
            /// </summary>
            internal bool IsManagedAndApplied(FilterBaseline filter)
            {
                return appliedIds.Contains(filter.Id) && viewScope.baseline.ManagedFilters.Contains(filter.Id);
            }
        }

        /// <summary>
        /// Wraps the row index in an object, so the increments made during BuildSchedule stay in
        /// the counter after the call and continue from there on later use.
        /// </summary>
        private sealed class RowCounterScope
        {
            public int rowIndex;
        }

        private sealed class ScheduleImportScope
        {
            public string scheduleName;
            public string familyName;
            public Family family;
            public string modelFile;
            public FamilySymbol symbol;
            public ViewSchedule existingSchedule;
            public List<Element> exElements;
            public DefinitionFile defFile;
            public string[] headers;
            public string markerName;
            public List<string[]> dataRows;
            public RowCounterScope rowCounter;

            internal bool IsExistingSchedule(ViewSchedule vs)
            {
                // Exact, case-sensitive name match, unlike IsMatchingFamily, which ignores case.
                return vs.Name.Equals(scheduleName);
            }

            internal bool IsMatchingFamily(Family f)
            {
                return f.Name.Equals(familyName, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Loads the family from modelFile only when no family is set yet, and renames it to
            /// familyName. It takes the first symbol id, then logs an error and returns false if no
            /// FamilySymbol is found. The symbol is activated because Revit requires an active
            /// symbol before instances of it can be placed.
            /// </summary>
            internal bool LoadFamilySymbol()
            {
                if (family == null)
                {
                    RevitContext.ActiveDocument.LoadFamily(modelFile, new FamilyLoadOptions(), out family);
                    if (family != null)
                    {
                        family.Name = familyName;
                    }
                }

                ElementId symbolId = family?.GetFamilySymbolIds().FirstOrDefault();
                if (symbolId != null)
                {
                    symbol = RevitContext.ActiveDocument.GetElement(symbolId) as FamilySymbol;
                }

                if (symbol == null)
                {
                    _logger?.LogError("Import Schedule: Failed to load Family Symbol from the model file.");
                    return false;
                }

                if (!symbol.IsActive)
                {
                    symbol.Activate();
                }

                return true;
            }

            /// <summary>
            /// Expects defFile, headers, markerName, dataRows, rowCounter and a loaded symbol to be
            /// set.
            /// </summary>
            internal void BuildSchedule()
            {
                // Removes the earlier schedule and its listed elements first, skipping any id
                // Revit reports as not deletable. If existingSchedule is null, exElements is left
                // untouched even when it is set.
                if (existingSchedule != null)
                {
                    if (existingSchedule.Id.CanBeDeleted(RevitContext.ActiveDocument))
                    {
                        RevitContext.ActiveDocument.Delete(existingSchedule.Id);
                    }

                    if (exElements != null)
                    {
                        foreach (Element element in exElements)
                        {
                            if (element.Id.CanBeDeleted(RevitContext.ActiveDocument))
                            {
                                RevitContext.ActiveDocument.Delete(element.Id);
                            }
                        }
                    }
                }

                // Shared parameters go in a group named after the schedule plus " Parameters", and
                // one instance binding to Generic Model is reused for every definition.
                DefinitionGroup group = VisualLightingSharedParameter.GetOrCreateGroup(defFile, scheduleName + " Parameters", _logger);
                var categories = new CategorySet();
                categories.Insert(RevitContext.ActiveDocument.Settings.Categories.get_Item(BuiltInCategory.OST_GenericModel));
                Binding binding = RevitApiContext.Application.Create.NewInstanceBinding(categories);

                // Each trimmed header becomes a shared text parameter in the Data group, so header
                // names must be valid parameter names.
                for (int i = 0; i < headers.Length; i++)
                {
                    string header = headers[i].Trim();
                    Definition headerDefinition = VisualLightingSharedParameter.GetOrCreateDefinition(
                        defFile, group, header, new ExternalDefinitionCreationOptions(header, SpecTypeId.String.Text), _logger);
                    RevitContext.ActiveDocument.ParameterBindings.Insert(headerDefinition, binding, GroupTypeId.Data);
                }

                // The marker parameter is bound like a header column and later tags every instance
                // created by this import.
                Definition markerDefinition = VisualLightingSharedParameter.GetOrCreateDefinition(
                    defFile, group, markerName, new ExternalDefinitionCreationOptions(markerName, SpecTypeId.String.Text), _logger);
                RevitContext.ActiveDocument.ParameterBindings.Insert(markerDefinition, binding, GroupTypeId.Data);

                // Returns -1 when no trimmed header is exactly "Room". Every row is then placed from the
                // origin.
                int roomColumn = headers.Select(h => h.Trim()).ToList().IndexOf("Room");

                foreach (string[] row in dataRows)
                {
                    // A row whose column count differs from the headers is skipped, and the row
                    // counter does not advance for it.
                    if (row.Length != headers.Length)
                    {
                        _logger?.LogWarning($"Skipping malformed row in schedule '{scheduleName}': expected {headers.Length} columns, got {row.Length}");
                        continue;
                    }

                    XYZ location;
                    Room room = null;
                    // The first room whose name matches the trimmed cell exactly wins; an
                    // unmatched name falls back to the origin.
                    if (roomColumn >= 0)
                    {
                        string roomName = row[roomColumn].Trim();
                        room = new FilteredElementCollector(RevitContext.ActiveDocument)
                            .OfCategory(BuiltInCategory.OST_Rooms)
                            .WhereElementIsNotElementType()
                            .Cast<Room>()
                            .FirstOrDefault(r => r.Name.Equals(roomName));
                    }

                    // Rows are spaced one unit apart along Y. With rowIndex 3 and a room point at
                    // (10,5,0), the instance goes to (10,8,0) and the counter becomes 4; without a
                    // room it goes to (0,3,0).
                    if (room?.Location is LocationPoint roomLocation)
                    {
                        XYZ roomPoint = roomLocation.Point;
                        location = roomPoint + new XYZ(0d, rowCounter.rowIndex++, 0d);
                    }
                    else
                    {
                        location = new XYZ(0d, rowCounter.rowIndex++, 0d);
                    }

                    FamilyInstance instance = RevitContext.ActiveDocument.Create.NewFamilyInstance(location, symbol, StructuralType.NonStructural);

                    for (int column = 0; column < headers.Length; column++)
                    {
                        string value = row[column].Trim();
                        // The trimmed cell is written to every writable shared parameter that
                        // carries the header's name, and other parameters with that name are
                        // ignored.
                        foreach (Parameter parameter in instance.GetParameters(headers[column].Trim()))
                        {
                            if (!parameter.IsReadOnly && parameter.IsShared)
                            {
                                parameter.Set(value);
                            }
                        }
                    }

                    // Setting the marker to scheduleName is what the schedule filter below matches
                    // on.
                    Parameter markerParameter = instance.LookupParameter(markerName);
                    if (markerParameter != null && !markerParameter.IsReadOnly)
                    {
                        markerParameter.Set(scheduleName);
                    }
                }

                // The schedule covers all Generic Model instances until the marker filter narrows
                // it.
                ViewSchedule schedule = ViewSchedule.CreateSchedule(RevitContext.ActiveDocument, RevitIdHelper.FromBuiltInCategory(BuiltInCategory.OST_GenericModel));
                schedule.Name = scheduleName;
                ScheduleDefinition definition = schedule.Definition;
                List<SchedulableField> schedulableFields = definition.GetSchedulableFields().ToList();

                ScheduleFieldId markerFieldId = null;
                var addedFieldNames = new List<string>();

                foreach (SchedulableField schedulableField in schedulableFields)
                {
                    string fieldName = schedulableField.GetName(RevitContext.ActiveDocument);
                    // addedFieldNames stops a second schedulable field with the same name from
                    // being added as a duplicate column.
                    if (addedFieldNames.Contains(fieldName))
                    {
                        continue;
                    }

                    if (headers.Any(h => h.Trim() == fieldName) || fieldName == markerName)
                    {
                        ScheduleField field = definition.AddField(schedulableField);
                        addedFieldNames.Add(fieldName);

                        // The marker column is hidden but kept, because a schedule filter needs a
                        // field to refer to.
                        if (fieldName == markerName)
                        {
                            field.IsHidden = true;
                            markerFieldId = field.FieldId;
                        }

                        // Fields whose parameter id value is negative are hidden as well.
                        if (RevitIdHelper.GetValueOrInvalid(schedulableField.ParameterId) < 0L)
                        {
                            field.IsHidden = true;
                        }
                    }
                }

                // The Equal filter restricts rows to instances stamped with this schedule's name.
                // Without a marker field the schedule keeps listing every Generic Model instance,
                // and only an error is logged.
                if (markerFieldId != null)
                {
                    definition.AddFilter(new ScheduleFilter(markerFieldId, ScheduleFilterType.Equal, scheduleName));
                    return;
                }

                _logger?.LogError("Import Schedule: Could not find VisualSchedule parameter in schedule fields.");
            }
        }

        private sealed class SceneFilterScope
        {
            public Dictionary<Guid, ParameterFilterElement> filters;
            public HashSet<ElementId> applied;
            public View view;
            public HashSet<Guid> visualIds;

            internal bool IsDefinitionVisible(Guid definitionId)
            {
                // A definition counts as visible only when it has a filter, that filter is in the
                // applied set, and the view shows it.
                return filters.TryGetValue(definitionId, out ParameterFilterElement filter)
                       && applied.Contains(filter.Id)
                       && view.GetFilterVisibility(filter.Id);
            }

            internal bool IsSceneFullyVisible((Guid, List<Guid>) scene)
            {
                // An empty definition list yields false rather than the vacuous true that All
                // would return on its own.
                return scene.Item2.Count > 0 && scene.Item2.All(IsDefinitionVisible);
            }
        }

        private sealed class SheetPlacementScope
        {
            public HashSet<ElementId> placed;

            /// <summary>
            /// Templates are excluded outright; other views also need the helper's approval and
            /// must be on a sheet in the placed set.
            /// </summary>
            internal bool CanApplyFilters(View view)
            {
                return !view.IsTemplate
                       && SceneVisibilityHelper.CanApplyLuminaireFilters(view)
                       && SheetPlacement.IsOnSheet(view, placed);
            }
        }
    }
}
