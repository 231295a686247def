/*
 * Nested helper classes of the static Importer each hold the fields their one method reads, so a
 * caller fills those fields first and then calls the method. ImportDisplayScope turns calculation
 * grids into Revit analysis results in one view: it builds one result schema per grid and value,
 * then adds the points either as a coloured heat-map surface or as plain markers.
 * ClearResultsScope removes those results. RestoreMarkersScope and DemolishScope set and clear the
 * exported, excluded and demolished-phase state of lighting fixtures. TextNoteTypeNameScope and
 * FilterBuilderScope support name matching, cached lookups and cache-backed creation of parameter
 * filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp;
using Revit.Utilities.Warp.Storage;
using VelreBex.Revit;
using VelreBex.ExtensionMethods;
using Turbolift.WarpClasses;
using VisualRevitAddin.Core.Warp;
using Document = Autodesk.Revit.DB.Document;

namespace Warp.Import
{
    public static partial class Importer
    {
        private sealed partial class ImportDisplayScope
        {
            internal void ShowAnalysisResults()
            {
                // Reuses the view's existing manager, or creates one when none exists, so that
                // each call starts with an empty set of primitives instead of adding to the
                // previous results.
                var sfm = SpatialFieldManager.GetSpatialFieldManager(view);
                {
                    if (sfm == null)
                    {
                        // The second argument is the number of measurements per point; it is 1
                        // because every ValueAtPoint built below holds a single value.
                        sfm = SpatialFieldManager.CreateSpatialFieldManager(view, 1);
                    }
                    else
                    {
                        sfm.Clear();
                    }
                }

                sfm.LegendShowConfigurationName = false;
                sfm.LegendShowDescription = false;

                // Schema names built so far; a second grid that gives the same label and value
                // name is skipped entirely, points included.
                List<string> viewNames = new List<string>();
                foreach (WarpCalcGrid calcGrid in designerDoc.CalcGrids)
                {
                    // With a scene, only grids whose Guid the scene includes are drawn; without a
                    // scene, every grid is drawn.
                    if (viewScene != null && !viewScene.IncludedCalcAreas.Contains(calcGrid.Guid))
                        continue;

                    string valueName;
                    // The value label comes from the scene's display values, or from total
                    // illuminance when there is no scene; for example, a null scene gives "Total
                    // Illuminance".
                    switch (viewScene?.DisplayValues ?? PointValueTypes.TotalIlluminance)
                    {
                        case PointValueTypes.TotalIlluminance: valueName = "Total Illuminance"; break;
                        case PointValueTypes.DirectIlluminance: valueName = "Direct Illuminance"; break;
                        case PointValueTypes.IndirectIlluminance: valueName = "Indirect Illuminance"; break;
                        default: valueName = "Not Set"; break;
                    }
                    // The description is found by the exact label chosen above, and its Name and
                    // Description then name the schema.
                    WarpGridPointValueDescription valueDescription = valueDescriptions.FirstOrDefault(vd => vd.Name == valueName);

                    var viewName = $"{calcGrid.Label} - {valueDescription.Name}";
                    if (viewNames.Contains(viewName))
                        continue;

                    viewNames.Add(viewName);

                    // Build the SpatialFieldManager result schema uniquely
                    AnalysisResultSchema sfmResultSchema
                        = new AnalysisResultSchema(viewName, valueDescription.Description);

                    // The marker text rounding comes from the grid's display precision.
                    double rounding = PrecisionToRounding(calcGrid.DisplayPrecision);
                    // The grid's text size is scaled down by 100, so a stored 250 becomes 2.5 for
                    // the text note type.
                    double textSize = calcGrid.TextSize / 100d;
                    // 1/16 × 1/12 = 1/192 ≈ 0.0052, a sixteenth of an inch expressed in Revit's
                    // internal feet.
                    double markerSize = (1d / 16d) * (1d / 12d);

                    // With points and values both off, the schema starts hidden. With only values
                    // on, the marker shrinks to 0.0001 so that the text is left and the square is
                    // almost invisible.
                    if (!calcGrid.ShowPoints && !calcGrid.ShowValues)
                        sfmResultSchema.IsVisible = false;
                    else if (!calcGrid.ShowPoints && calcGrid.ShowValues)
                        markerSize = 0.0001;

                    // configure the unit display in Revit
                    var revitUnitDisplays = new List<string> { displayUnit.Unit };
                    // SetUnits pairs each unit label with a multiplier applied to the stored
                    // values, so a stored v is shown as v × MultiplierFromFootcandles in
                    // displayUnit.Unit.
                    var multipliers = new List<double> { displayUnit.MultiplierFromFootcandles };
                    sfmResultSchema.SetUnits(revitUnitDisplays, multipliers);

                    // A grid hidden above stays hidden. Otherwise only the schema whose value
                    // type matches the scene's display values (total illuminance without a scene) is shown.
                    if ((calcGrid.ShowPoints || calcGrid.ShowValues) && valueDescription.Type == (viewScene?.DisplayValues ?? PointValueTypes.TotalIlluminance))
                        sfmResultSchema.IsVisible = true;
                    else
                        sfmResultSchema.IsVisible = false;

                    // Configure ColoredSurfaceSettings
                    var coloredSurfaceSettings = new AnalysisDisplayColoredSurfaceSettings
                    {
                        Transparency = 50,
                        ShowContourLines = false,
                        ShowGridLines = false
                    };

                    // Configure ColorCodingSettings
                    // create a rainbow gradient from blue to red
                    var colorCodingSettings = new AnalysisDisplayColorSettings();
                    // Heat-map colours run along a gradient from blue at the minimum through cyan,
                    // green and yellow to red at the maximum.
                    colorCodingSettings.ColorSettingsType = AnalysisDisplayStyleColorSettingsType.GradientColor;
                    colorCodingSettings.MinColor = new Autodesk.Revit.DB.Color(0, 0, 255);
                    colorCodingSettings.SetIntermediateColors(new List<AnalysisDisplayColorEntry>
                    {
                        new AnalysisDisplayColorEntry(new Autodesk.Revit.DB.Color(0, 255, 255)),
                        new AnalysisDisplayColorEntry(new Autodesk.Revit.DB.Color(0, 255, 0)),
                        new AnalysisDisplayColorEntry(new Autodesk.Revit.DB.Color(255, 255, 0))
                    });
                    colorCodingSettings.MaxColor = new Autodesk.Revit.DB.Color(255, 0, 0);

                    // configure PointMarkerSettings
                    var legendColor = new Autodesk.Revit.DB.Color(calcGrid.Color.Red, calcGrid.Color.Green,
                        calcGrid.Color.Blue);
                    // The text type for point labels is looked up or made from the scaled size and
                    // the grid's own colour.
                    TextNoteType textNoteType =
                        Importer.VisualAnalysisTextNoteType(doc, textSize, legendColor);
                    var pointMarkerSettings = new AnalysisDisplayMarkersAndTextSettings();
                    pointMarkerSettings.MarkerType = AnalysisDisplayStyleMarkerType.Square;
                    pointMarkerSettings.MarkerSize = markerSize;
                    // Values appear only when the cursor hovers over a marker, which keeps dense
                    // grids readable.
                    pointMarkerSettings.TextLabelType = AnalysisDisplayStyleMarkerTextLabelType.ShowTextOnHover;
                    pointMarkerSettings.TextTypeId = textNoteType.Id;
                    // The rounding value computed from the grid's display precision controls how
                    // marker text is rounded.
                    pointMarkerSettings.Rounding = rounding;

                    // Configure Legend Settings
                    var legendSettings = new AnalysisDisplayColorSettings();
                    // Min and max share the grid colour, so every marker is drawn in that colour
                    // whatever its value.
                    legendSettings.ColorSettingsType = AnalysisDisplayStyleColorSettingsType.SolidColorRanges;
                    legendSettings.MaxColor = legendColor;
                    legendSettings.MinColor = legendColor;

                    var displayStyleLegendSettings = new AnalysisDisplayLegendSettings();
                    displayStyleLegendSettings.ShowDataName = false;
                    displayStyleLegendSettings.ShowDataDescription = false;
                    // The legend, its data name and its description are all turned off for both
                    // display styles.
                    displayStyleLegendSettings.ShowLegend = false;

                    // Only points flagged Included are drawn; when a bounds filter is set, points
                    // outside the view bounds are dropped as well.
                    var calcPoints = calcGrid.CalcPoints.Where(p => p.Included).ToList();
                    var vertices = viewBoundsFilter is null
                        ? calcPoints
                        : calcPoints.Where(IsWithinViewBounds).ToList();
                    // A grid with no points left gets no schema and no primitives.
                    if (vertices.Count == 0)
                        continue;

                    // True when the bounds filter removed at least one point; the heat-map outline
                    // helper receives it.
                    bool vertexFilteringApplied = vertices.Count < calcPoints.Count;
                    IList<XYZ> points = vertices.Select(p => p.Location.ToXYZ()).ToList();
                    // Each point gets one value. With source scenes, the first scene key whose
                    // value is not -1 wins, e.g. A = -1 and B = 320 gives 320. Otherwise the view
                    // scene's key is tried, then the value label; -1 remains when no key is found.
                    List<ValueAtPoint> values = vertices.Select(p =>
                    {
                        var value = -1.0;

                        if (sourceSceneIds != null && sourceSceneIds.Any())
                        {
                            foreach (var ssid in sourceSceneIds)
                            {
                                if (p.Value.TryGetValue(ssid.ToString(), out float v))
                                {
                                    value = Convert.ToDouble(v);
                                    if (value != -1.0)
                                        break;
                                }
                            }
                        }
                        else
                        {
                            if (viewScene != null && p.Value.TryGetValue(viewScene.Id.ToString(), out float v))
                            {
                                value = Convert.ToDouble(v);
                            }
                            else if (p.Value.TryGetValue(valueDescription.Name, out v))
                            {
                                value = Convert.ToDouble(v);
                            }
                        }

                        return new ValueAtPoint(new List<double> { value });
                    }).ToList();

                    // Values count as shown only when the grid's ShowValues is on and the status
                    // is CALCULATED. The status comes from any source scene, else from the view
                    // scene's entry, else from the grid's own status.
                    bool calculateValues = false;

                    if (sourceSceneIds != null && sourceSceneIds.Any())
                    {
                        calculateValues = sourceSceneIds.Any(sceneId =>
                            calcGrid.CalcStatusSceneMap.TryGetValue(sceneId, out CalcStatus calcStatusForSceneId) &&
                            calcStatusForSceneId == CalcStatus.CALCULATED) &&
                                          calcGrid.ShowValues;
                    }
                    else
                    {
                        if (viewScene != null && calcGrid.CalcStatusSceneMap.TryGetValue(viewScene.Id, out CalcStatus calcStatus))
                        {
                            calculateValues = calcStatus == CalcStatus.CALCULATED && calcGrid.ShowValues;
                        }
                        else
                        {
                            calculateValues = calcGrid.CalcStatus == CalcStatus.CALCULATED && calcGrid.ShowValues;
                        }
                    }

                    // Shown values keep their single number; all other values become NaN, so the
                    // primitive still holds one entry per point.
                    if (calculateValues)
                        values.ForEach(v => v.ListOfValues = new List<double> { v.ListOfValues.First() });
                    else
                        values.ForEach(v => v.ListOfValues = new List<double> { double.NaN });

                    // A set override wins over the grid's own heat-map flag for every grid in this
                    // call.
                    bool displayHeatMap = heatMapOverride.HasValue ? heatMapOverride.Value : calcGrid.ShowHeatMap;
                    var analysisDomainAreaUVPoints = new List<XYZ>();
                    // The raw point locations go to TryGetDisplayHeatMapVertices, which yields the
                    // outline vertices; if it fails, the grid falls back to markers.
                    var vectors = vertices.Select(p => p.Location).ToList();
                    var viewDomainCoordinates = new List<WarpXYZ>();

                    // create an analysis surface and heat map
                    if (displayHeatMap && !TryGetDisplayHeatMapVertices(calcGrid, vectors, vertexFilteringApplied, out viewDomainCoordinates))
                        displayHeatMap = false;
                    else if (displayHeatMap)
                        analysisDomainAreaUVPoints = viewDomainCoordinates.Select(c => c.ToXYZ()).ToList();

                    // The heat map needs a real face to hold UV points, so a thin solid is built
                    // from the outline and one of its faces is used.
                    if (displayHeatMap)
                    {
                        Face validSheetFace = null;
                        var alignedUp = calcGrid.Normal.ToXYZ();

                        if (validSheetFace is null)
                        {
                            // Each pair of consecutive outline vertices becomes an edge. A closing
                            // edge is added only when the last vertex lies more than 0.01 ft from
                            // the first, so an outline that already repeats its start gets no
                            // near-zero segment.
                            List<Curve> edges = new List<Curve>();
                            for (int i = 0; i < analysisDomainAreaUVPoints.Count - 1; i++)
                                edges.Add(Autodesk.Revit.DB.Line.CreateBound(analysisDomainAreaUVPoints[i], analysisDomainAreaUVPoints[i + 1]));
                            if (analysisDomainAreaUVPoints.Last().DistanceTo(analysisDomainAreaUVPoints[0]) > 0.01)
                                edges.Add(Autodesk.Revit.DB.Line.CreateBound(analysisDomainAreaUVPoints.Last(), analysisDomainAreaUVPoints[0]));
                            CurveLoop curveLoop = CurveLoop.Create(edges);
                            // The loop is extruded 0.01 ft along the grid normal, and the first
                            // face of that solid serves as the sheet every primitive is drawn on.
                            validSheetFace = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { curveLoop }, alignedUp, 0.01).Faces[0];
                        }

                        // The heat-map style pairs the semi-transparent coloured surface with the
                        // blue-to-red gradient.
                        AnalysisDisplayStyle analysisDisplayStyle
                            = Importer.GetAnalysisDisplayStyle(
                                doc,
                                coloredSurfaceSettings,
                                colorCodingSettings,
                                displayStyleLegendSettings);

                        // The style id must be set before RegisterResult, because the registered
                        // schema carries the style the result is drawn with.
                        sfmResultSchema.AnalysisDisplayStyleId = analysisDisplayStyle.Id;

                        // Register result and get a new result index
                        var sfmSchemaIndex = sfm.RegisterResult(sfmResultSchema);

                        // Add points with results
                        foreach ((XYZ[] chunkedPoints, ValueAtPoint[] chunkedValues) in points.Chunk(1000).Zip(values.Chunk(1000)))
                        {
                            // Add a spatial field primitive
                            IList<UV> uvPoints = new List<UV>();
                            // Points and values are split into chunks of the same size, so Zip
                            // keeps them aligned; 2,500 points give primitives of 1,000, 1,000 and
                            // 500.
                            IList<ValueAtPoint> filteredValues = new List<ValueAtPoint>();
                            foreach ((XYZ point, ValueAtPoint value) in chunkedPoints.Zip(chunkedValues))
                            {
                                // A point whose projection fails, or lands outside the face
                                // boundary, is dropped together with its value so that the two
                                // lists stay paired.
                                IntersectionResult projectedPoint = validSheetFace.Project(point);
                                if (projectedPoint != null)
                                {
                                    UV convertedPoint = projectedPoint.UVPoint;
                                    if (validSheetFace.IsInside(convertedPoint))
                                    {
                                        uvPoints.Add(convertedPoint);
                                        filteredValues.Add(value);
                                    }
                                }
                            }

                            // A chunk whose points all fall off the face adds no primitive.
                            if (uvPoints.Count == 0)
                                continue;

                            // Each chunk gets its own primitive on the shared face, with no extra
                            // transform.
                            int primitiveIndex = sfm.AddSpatialFieldPrimitive(validSheetFace, Autodesk.Revit.DB.Transform.Identity);

                            var fieldPoints = new FieldDomainPointsByUV(uvPoints);
                            var vals = new FieldValues(filteredValues);

                            // Update Primitive with points and values
                            sfm.UpdateSpatialFieldPrimitive(primitiveIndex, fieldPoints, vals, sfmSchemaIndex);
                        }
                    }
                    else
                    {
                        // The marker style draws squares with hover text in the grid's solid
                        // colour.
                        AnalysisDisplayStyle analysisDisplayStyle
                            = Importer.GetAnalysisDisplayStyle(
                                doc,
                                pointMarkerSettings,
                                legendSettings,
                                displayStyleLegendSettings);

                        sfmResultSchema.AnalysisDisplayStyleId = analysisDisplayStyle.Id;

                        // Register result and get a new result index
                        var sfmSchemaIndex = sfm.RegisterResult(sfmResultSchema);

                        // Add points with results
                        foreach ((XYZ[] chunkedPoints, ValueAtPoint[] chunkedValues) in points.Chunk(1000).Zip(values.Chunk(1000)))
                        {
                            // Add a spatial field primitive
                            var primitiveIndex = sfm.AddSpatialFieldPrimitive();

                            // Markers use the 3D points directly, so no projection or filtering
                            // takes place here.
                            var fieldPoints = new FieldDomainPointsByXYZ(chunkedPoints);
                            var vals = new FieldValues(chunkedValues);

                            // Update Primitive with points and values
                            sfm.UpdateSpatialFieldPrimitive(primitiveIndex, fieldPoints, vals, sfmSchemaIndex);
                        }
                    }
                }
            }

            /// <summary>
            /// Adapts the view-bounds predicate, which takes a Revit XYZ, to calc points for the
            /// Where call above.
            /// </summary>
            internal bool IsWithinViewBounds(WarpCalcPoint p)
            {
                return viewBoundsFilter(p.Location.ToXYZ());
            }
        }

        /// <summary>
        /// Holds the view whose analysis results are to be removed.
        /// </summary>
        private sealed class ClearResultsScope
        {
            public View view;

            internal void ClearResults()
            {
                // When the view has no manager there is nothing to clear, and the call does
                // nothing.
                SpatialFieldManager.GetSpatialFieldManager(view)?.Clear();
            }
        }

        private sealed class TextNoteTypeNameScope
        {
            public string name;

            /// <summary>
            /// A case-sensitive substring test, so a name of "Analysis" matches a type named
            /// "Analysis Text 3mm".
            /// </summary>
            internal bool NameMatches(TextNoteType tnt)
            {
                return tnt.Name.Contains(name);
            }
        }

        private sealed class RestoreMarkersScope
        {
            public Document doc;
            public View activeView;

            /// <summary>
            /// Undoes the export markings on lighting fixtures. Exported instances get their
            /// demolished phase cleared and their flag reset; exported or excluded instances get
            /// the excluded flag reset and are unhidden; flags on fixture types are then reset too.
            /// </summary>
            internal void RestoreMarkers()
            {
                try
                {
                    List<ElementId> toUnhide = new List<ElementId>();

                    foreach (FamilyInstance light in doc.GetLightingFixtureInstances())
                    {
                        bool exported = LuminaireStorage.RetrieveExportedStatusForLightingFixtureFamily(light);
                        bool excluded = LuminaireStorage.RetrieveRevitLuminaireExportExcludedForLightingFixtureFamily(light);
                        // Instances with neither flag set are left untouched.
                        if (!exported && !excluded)
                            continue;

                        if (exported)
                        {
                            Parameter phaseDemolished = light.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                            // The phase is cleared only when the parameter exists, is writable and
                            // actually holds a phase.
                            if (phaseDemolished is not null
                                && !phaseDemolished.IsReadOnly
                                && phaseDemolished.AsElementId() is ElementId demolishedPhaseId
                                && demolishedPhaseId != ElementId.InvalidElementId)
                            {
                                phaseDemolished.Set(ElementId.InvalidElementId);
                            }

                            LuminaireStorage.StoreExportedStatusForLightingFixtureFamily(light, false);
                        }

                        // Any instance that gets here has at least one flag set, so all of them
                        // reach this step.
                        if (exported || excluded)
                        {
                            LuminaireStorage.StoreRevitLuminaireExportExcludedForLightingFixtureFamily(light, false);
                            if (activeView is not null && light.IsHidden(activeView))
                                toUnhide.Add(light.Id);
                        }
                    }

                    // Hidden instances are unhidden in one batched call, and only when there is
                    // something to unhide.
                    if (activeView is not null && toUnhide.Count > 0)
                        activeView.UnhideElements(toUnhide);

                    // Type-level flags are stored separately from instance flags, so each lighting
                    // fixture type is reset as well.
                    foreach (FamilySymbol symbol in new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_LightingFixtures)
                        .OfClass(typeof(FamilySymbol))
                        .Cast<FamilySymbol>())
                    {
                        if (LuminaireStorage.RetrieveExportedStatus(symbol))
                            LuminaireStorage.StoreExportedStatus(symbol, false);

                        if (LuminaireStorage.RetrieveRevitLuminaireExportExcluded(symbol))
                            LuminaireStorage.StoreRevitLuminaireExportExcluded(symbol, false);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "RestoreVisualLightingMarkers failed.");
                    // After logging, the exception is rethrown so that the caller sees the
                    // failure.
                    throw;
                }
            }
        }

        private sealed class DemolishScope
        {
            /// <summary>
            /// The luminaires to mark, together with the phase to record as their demolition phase.
            /// </summary>
            public List<FamilyInstance> toDemolish;
            public ElementId phaseId;

            /// <summary>
            /// Each luminaire is flagged exported, and its demolished phase is set when the
            /// parameter is writable. A luminaire with a read-only phase still gets the flag.
            /// </summary>
            internal void MarkDemolished()
            {
                try
                {
                    foreach (FamilyInstance luminaire in toDemolish)
                    {
                        LuminaireStorage.StoreExportedStatus(luminaire, true);
                        Parameter phaseDemolished = luminaire.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                        if (phaseDemolished is not null && !phaseDemolished.IsReadOnly)
                        {
                            phaseDemolished.Set(phaseId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so luminaires handled before the failure
                    // keep their changes.
                    _logger?.LogError(ex, "DemolishLuminaires failed.");
                }
            }
        }

        private sealed partial class FilterBuilderScope
        {
            /// <summary>
            /// A dictionary of filters by name, filled on first use.
            /// </summary>
            public Dictionary<string, ParameterFilterElement> existingFiltersByName;
            public bool forceRecreate;
            public Document doc;
            public Dictionary<string, SharedParameterElement> sharedParamsByName;
            /// <summary>
            /// Null means the type-filterability check has not run yet; once it runs, a false
            /// result is cached too.
            /// </summary>
            public bool? canFilterByTypeCache;
            /// <summary>
            /// These categories and the type parameter id feed the filterability check in
            /// CanFilterByType.
            /// </summary>
            public List<ElementId> categoriesToFilter;
            public ElementId typeParameterId;
            public List<WarpLuminaireDefinition> definitions;
            public List<WarpLuminaireDefinition> definitionsNeedingFilters;
            public Dictionary<Guid, ParameterFilterElement> result;

            internal Dictionary<string, ParameterFilterElement> GetExistingFiltersByName()
            {
                // Computed on the first call and reused after that.
                return existingFiltersByName ??= GetParameterFiltersByName();
            }

            /// <summary>
            /// With forceRecreate a new filter is always made. Otherwise a cached filter under this
            /// name's key is reused if the request judges it valid; if not, a new one is created
            /// and remembered.
            /// </summary>
            internal ParameterFilterElement CreateOrAdoptFilter(string filterName)
            {
                var request = new FilterRequestScope { owner = this, filterName = filterName };
                if (forceRecreate)
                    return request.CreateFilter();

                string cacheKey = ParameterFilterCacheKey(filterName);
                ParameterFilterElement singletonFilter = AnalysisDisplayElementCache.Recall<ParameterFilterElement>(
                    doc, cacheKey, request.IsCachedFilterValid);

                if (singletonFilter != null)
                    return singletonFilter;

                return AnalysisDisplayElementCache.Remember(doc, cacheKey, request.CreateFilter());
            }

            internal (string, ElementId) GetFilterIdByName(string name)
            {
                // The dictionary indexer throws KeyNotFoundException when no filter has this name.
                return (name, GetExistingFiltersByName()[name].Id);
            }

            internal bool CanDeleteFilter((string, ElementId) pair)
            {
                // Only the element id is checked; the name travels along for the caller.
                return DocumentValidation.CanDeleteElement(doc, pair.Item2);
            }

            internal Dictionary<string, SharedParameterElement> GetCachedSharedParametersByName()
            {
                // Shared parameters are looked up once per scope and then reused.
                return sharedParamsByName ??= GetSharedParametersByName();
            }

            internal bool CanFilterByType()
            {
                // Checks whether the type parameter can be filtered in common across every
                // category in the list; the answer is computed only once.
                canFilterByTypeCache ??= ParameterFilterUtilities
                    .GetFilterableParametersInCommon(doc, categoriesToFilter)
                    .Contains(typeParameterId);
                return canFilterByTypeCache.Value;
            }

            internal void LogSkippedRevitGeometryFilters()
            {
                // Labels of Revit-geometry definitions are joined after blanks are dropped and
                // case-insensitive duplicates removed, so "A", "a" and " " give "A".
                string skippedRevitGeometryFilterNames = string.Join(", ", definitions
                    .Where(LuminaireDefinitionRules.IsRevitGeometry)
                    .Select(definition => definition.Label)
                    .Where(label => !string.IsNullOrWhiteSpace(label))
                    .Distinct(StringComparer.OrdinalIgnoreCase));
                // Logs only when at least one label remains.
                if (skippedRevitGeometryFilterNames.Length > 0)
                    _logger?.LogDebug(
                        "RevitGeometry luminaire filters [{FilterNames}] skipped: ELEM_TYPE_PARAM is not filterable for Lighting Fixtures in this document.",
                        skippedRevitGeometryFilterNames);
            }
        }
    }
}
