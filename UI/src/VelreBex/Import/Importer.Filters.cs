/*
 * Builds and applies the Revit parameter filters that split lighting fixtures by their "Visual
 * Luminaire" value, removes previously imported visual views and luminaire families, and writes
 * Warp data onto parameters and materials, all against Context.ActiveDocument. Each filter method
 * first looks for an existing ParameterFilterElement by exact name and returns it unless
 * forceRecreate is set. Otherwise it deletes the old filter in one committed transaction, then
 * builds the new one in a second. Every transaction here installs a UniversalFailureSwallower
 * preprocessor with forced modal handling turned off. Errors go to the shared _logger, which may
 * be null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Extensions;
using Nice3point.Revit.Toolkit;
using Nice3point.Revit.Toolkit.External.Handlers;
using Turbolift.WarpClasses;
using VelreBex.Revit;
using Revit.Utilities.Visual;

namespace VelreBex.Import {

    //Import Warp light fixture and create in Revit
    public static partial class Importer {

        //create view filter in view
        private static void ViewSetRevitFilterCore(View analysisView, ParameterFilterElement filter, bool visibility) {
            // The Create*Filter methods below return null when no rule could be built or creation
            // threw, so a null filter is skipped rather than added.
            if (filter is null) {
                return;
            }
            //AddFilter in a view template cannot be executed
            //we don't need to check all filters as this method checks before adding
            //we just call for each filter in filtersToAdd
            if (analysisView.ViewType != ViewType.ThreeD &&
                analysisView.ViewType != ViewType.FloorPlan &&
                analysisView.ViewType != ViewType.CeilingPlan) {
                // Only 3D, floor plan and ceiling plan views take the filter; a view of any other
                // type is returned untouched with nothing logged.
                return;
            }
            try {
                // Checking GetFilters first keeps the filter from being added twice.
                // SetFilterVisibility runs either way, so calling again on the same view only
                // updates visibility.
                if (!analysisView.GetFilters().Contains(filter.Id)) {
                    analysisView.AddFilter(filter.Id);
                }
                analysisView.SetFilterVisibility(filter.Id, visibility);
            } catch(Exception ex) {
                _logger?.LogError(ex, "Exception. ViewType = " + analysisView?.ViewType.ToString());
            }
        }

        /// <summary>
        /// Finds or builds "Revit Lighting Fixtures": lighting fixtures whose "Visual Luminaire"
        /// value is not 1. It is the counterpart of the Visual filter, which matches value 1.
        /// Returns null when no shared parameter of that name exists or creation throws.
        /// </summary>
        public static ParameterFilterElement? CreateRevitLuminaireFilter(bool forceRecreate = false) {
            // Exact, case-sensitive name match; if several filters share the name, the first one
            // collected is used.
            ParameterFilterElement? filter = new FilteredElementCollector(Context.ActiveDocument)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .FirstOrDefault(f => f?.Name == @"Revit Lighting Fixtures");

            if (filter is not null && !forceRecreate) {
                return filter;
            }

            // The delete is committed in its own transaction before creation starts, so the old
            // filter stays deleted even if the create transaction later rolls back.
            if (forceRecreate && filter is not null) {
                using var deleteTransaction = new Transaction(Context.ActiveDocument, "Delete existing Revit Luminaire Filter");
                deleteTransaction.Start();

                // Clear-after-rollback plus the failure preprocessor route Revit failures to the
                // swallower instead of a modal dialog; the same block is repeated for every
                // transaction in this class.
                FailureHandlingOptions deleteFailOpt = deleteTransaction.GetFailureHandlingOptions();
                deleteFailOpt.SetClearAfterRollback(true);
                deleteFailOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
                deleteFailOpt.SetForcedModalHandling(false);
                deleteTransaction.SetFailureHandlingOptions(deleteFailOpt);

                Context.ActiveDocument.Delete(filter.Id);
                // Clearing the reference means a create step that adds no rule returns null, not
                // the deleted element.
                filter = null;

                deleteTransaction.Commit();
            }

            using var createTransaction = new Transaction(Context.ActiveDocument, "Create Revit Luminaire Filter");
            createTransaction.Start();

            FailureHandlingOptions createFailOpt = createTransaction.GetFailureHandlingOptions();
            createFailOpt.SetClearAfterRollback(true);
            createFailOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
            createFailOpt.SetForcedModalHandling(false);
            createTransaction.SetFailureHandlingOptions(createFailOpt);

            try {
                var lightingFixtureCategories = new List<ElementId> { new(BuiltInCategory.OST_LightingFixtures) };

                //also create other shared parameters
                VisualLightingSharedParameter
                    .SharedParameterDefinition("Visual Luminaire");

                // Several shared parameters can carry the same name, so each match gets its own
                // rule; Where runs lazily when the foreach below enumerates it.
                var warpSharedParameters = new FilteredElementCollector(Context.ActiveDocument)
                    .OfClass(typeof(SharedParameterElement))
                    .Cast<SharedParameterElement>()
                    .ToList()
                    .Where(sp => sp?.Name == "Visual Luminaire");    //also was "SLShared", but no Luminaires use that param any more

                var paramRules = new List<FilterRule>();

                foreach (SharedParameterElement sharedParameter in warpSharedParameters) {
                    // An integer not-equals-1 rule. All rules in one ElementParameterFilter are
                    // ANDed, so with two same-named parameters a fixture must differ from 1 on
                    // both to pass.
                    FilterRule paramRule = ParameterFilterRuleFactory
                        .CreateNotEqualsRule(sharedParameter.Id, 1);
                    paramRules.Add(paramRule);
                }

                // With no matching shared parameter no filter is created, the transaction still
                // commits and filter stays null.
                if (paramRules.Any()) {
                    ElementFilter filterRules = new ElementParameterFilter(paramRules);

                    filter = ParameterFilterElement.Create(
                        Context.ActiveDocument,
                        "Revit Lighting Fixtures",
                        lightingFixtureCategories,
                        filterRules);
                }

                createTransaction.Commit();

            } catch(Exception ex) {
                _logger?.LogError(ex, "Revit filter not created. Transaction rollback");
                // Rollback discards anything created inside the transaction; the error is logged
                // and not rethrown.
                createTransaction.RollBack();
            }

            return filter;
        }

        /// <summary>
        /// Generic form of the visual filter: lighting fixtures whose shared parameter named
        /// sharedParameter equals 1, saved under filterName. With forceRecreate false, an existing
        /// filter of that name is returned as is, even if it was built on another parameter.
        /// </summary>
        public static ParameterFilterElement? CreateLuminaireFilter(string filterName, string sharedParameter, bool forceRecreate = false) {

            ParameterFilterElement? filter = new FilteredElementCollector(Context.ActiveDocument)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .FirstOrDefault(f => f?.Name == filterName);

            if(filter is not null && !forceRecreate) {
                return filter;
            }

            if(forceRecreate && filter is not null) {
                using var deleteTransaction = new Transaction(Context.ActiveDocument, $"Delete existing Luminaire Filter");
                deleteTransaction.Start();

                FailureHandlingOptions deleteFailOpt = deleteTransaction.GetFailureHandlingOptions();
                deleteFailOpt.SetClearAfterRollback(true);
                deleteFailOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
                deleteFailOpt.SetForcedModalHandling(false);
                deleteTransaction.SetFailureHandlingOptions(deleteFailOpt);

                Context.ActiveDocument.Delete(filter.Id);
                filter = null;

                deleteTransaction.Commit();
            }

            using var createTransaction = new Transaction(Context.ActiveDocument, $"Create Visual Luminaire Filter");
            createTransaction.Start();

            FailureHandlingOptions createFailOpt = createTransaction.GetFailureHandlingOptions();
            createFailOpt.SetClearAfterRollback(true);
            createFailOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
            createFailOpt.SetForcedModalHandling(false);
            createTransaction.SetFailureHandlingOptions(createFailOpt);

            try {
                // The definition call runs inside the open create transaction, before the
                // collector below searches for the parameter by the same name.
                VisualLightingSharedParameter
                    .SharedParameterDefinition(sharedParameter);

                var lightingFixtureCategories = new List<ElementId> { new(BuiltInCategory.OST_LightingFixtures) };

                // Unlike the Revit filter, ToList materialises the matches here, so Any and the
                // foreach read the same list.
                var warpSharedParameters = new FilteredElementCollector(Context.ActiveDocument)
                    .OfClass(typeof(SharedParameterElement))
                    .Cast<SharedParameterElement>()
                    .Where(sp => sp?.Name == sharedParameter)
                    .ToList();

                if(warpSharedParameters.Any()) {
                    var paramRuleFilters = new List<ElementFilter>();
                    foreach(SharedParameterElement sharedParameterElement in warpSharedParameters) {
                        // Each same-named parameter gets its own ElementParameterFilter so they
                        // can be ORed; a fixture then matches if any of them equals 1.
                        FilterRule paramRule = ParameterFilterRuleFactory
                            .CreateEqualsRule(sharedParameterElement.Id, 1);
                        paramRuleFilters.Add(new ElementParameterFilter(paramRule));
                    }

                    ElementFilter filterRules;
                    // One parameter is used directly. Two or more are wrapped in a
                    // LogicalOrFilter, e.g. two matches give OR(p1 == 1, p2 == 1).
                    if(paramRuleFilters.Count == 1) {
                        filterRules = paramRuleFilters[0];
                    } else {
                        filterRules = new LogicalOrFilter(paramRuleFilters);
                    }

                    filter = ParameterFilterElement.Create(
                        Context.ActiveDocument,
                        filterName,
                        lightingFixtureCategories,
                        filterRules);
                }

                createTransaction.Commit();

            } catch(Exception ex) {
                // filterName is interpolated into the log message, so the log names the filter
                // that failed.
                _logger?.LogError(ex, $"{filterName} not created. Transaction rollback");
                createTransaction.RollBack();
            }

            return filter;
        }

        /// <summary>
        /// Same flow as CreateLuminaireFilter, with the name fixed to "Visual Lighting Fixtures"
        /// and the parameter fixed to "Visual Luminaire".
        /// </summary>
        public static ParameterFilterElement? CreateVisualLuminaireFilter(bool forceRecreate = false) {

            ParameterFilterElement? filter = new FilteredElementCollector(Context.ActiveDocument)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .FirstOrDefault(f => f?.Name == @"Visual Lighting Fixtures");

            if(filter is not null && !forceRecreate) {
                return filter;
            }

            if(forceRecreate && filter is not null) {
                using var deleteTransaction = new Transaction(Context.ActiveDocument, "Delete existing Visual Luminaire Filter");
                deleteTransaction.Start();

                FailureHandlingOptions deleteFailOpt = deleteTransaction.GetFailureHandlingOptions();
                deleteFailOpt.SetClearAfterRollback(true);
                deleteFailOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
                deleteFailOpt.SetForcedModalHandling(false);
                deleteTransaction.SetFailureHandlingOptions(deleteFailOpt);

                Context.ActiveDocument.Delete(filter.Id);
                filter = null;

                deleteTransaction.Commit();
            }

            using var createTransaction = new Transaction(Context.ActiveDocument, "Create Visual Luminaire Filter");
            createTransaction.Start();

            FailureHandlingOptions createFailOpt = createTransaction.GetFailureHandlingOptions();
            createFailOpt.SetClearAfterRollback(true);
            createFailOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
            createFailOpt.SetForcedModalHandling(false);
            createTransaction.SetFailureHandlingOptions(createFailOpt);

            try {
                var lightingFixtureCategories = new List<ElementId> { new(BuiltInCategory.OST_LightingFixtures) };

                //also create other shared parameters
                VisualLightingSharedParameter
                    .SharedParameterDefinition("Visual Luminaire");

                var warpSharedParameters = new FilteredElementCollector(Context.ActiveDocument)
                    .OfClass(typeof(SharedParameterElement))
                    .Cast<SharedParameterElement>()
                    .Where(sp => sp?.Name == "Visual Luminaire")    //also was "SLShared", but no Luminaires use that param any more
                    .ToList();

                // Matches the Revit filter's parameter set but with equals-1 rules ORed, so for a
                // single parameter the two filters split fixtures on value 1 versus not 1.
                if(warpSharedParameters.Any()) {
                    var paramRuleFilters = new List<ElementFilter>();
                    foreach(SharedParameterElement sharedParameter in warpSharedParameters) {
                        FilterRule paramRule = ParameterFilterRuleFactory
                            .CreateEqualsRule(sharedParameter.Id, 1);
                        paramRuleFilters.Add(new ElementParameterFilter(paramRule));
                    }

                    ElementFilter filterRules;
                    if(paramRuleFilters.Count == 1) {
                        filterRules = paramRuleFilters[0];
                    } else {
                        filterRules = new LogicalOrFilter(paramRuleFilters);
                    }

                    // The name here must stay equal to the lookup string above, or every call
                    // would miss the existing filter and create another.
                    filter = ParameterFilterElement.Create(
                        Context.ActiveDocument,
                        "Visual Lighting Fixtures",
                        lightingFixtureCategories,
                        filterRules);
                }

                createTransaction.Commit();

            } catch(Exception ex) {
                _logger?.LogError(ex, "Visual filter not created. Transaction rollback");
                createTransaction.RollBack();
            }

            return filter;
        }

        //not required as we drag in 3d view, but rerun import to remove existing items of the same type
        private static void DeleteVisualLightingAnalysisViews(ElementId doNotDeleteId) {
            var viewFamilyTypeCollector = new FilteredElementCollector(Context.ActiveDocument)
                .OfClass(typeof(ViewFamilyType));

            // Contains is ordinal and case-sensitive, so a type named "visual ..." is not matched;
            // Where runs on Element before the cast, which only needs Name.
            var visualAnalysisTypes = viewFamilyTypeCollector
                .Where(vft => vft.Name.Contains("Visual"))
                .Cast<ViewFamilyType>()
                .Select(vft => vft.Id)
                .ToList();


            // Views are matched by type id against the list above. Views of the kept type that
            // fail the deletability check are silently left in place.
            List<ElementId> viewIds = new FilteredElementCollector(Context.ActiveDocument)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => visualAnalysisTypes.Contains(v.GetTypeId())
                        && DocumentValidation.CanDeleteElement(Context.ActiveDocument, v.Id)    //can't delete when open
                        && v.Id != doNotDeleteId)
                .Select(v => v.Id)                          
                .ToList();

            //delete lighting views
            using var deleteTransaction = new Transaction(Context.ActiveDocument, "Deleting Visual Luminaires and Visual Lighting Views");
            deleteTransaction.Start();

            FailureHandlingOptions deleteFailOpt = deleteTransaction.GetFailureHandlingOptions();
            deleteFailOpt.SetClearAfterRollback(true);
            deleteFailOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
            deleteFailOpt.SetForcedModalHandling(false);
            deleteTransaction.SetFailureHandlingOptions(deleteFailOpt);

            try {
                // All ids go in one Delete call. If it throws, the error is logged and the
                // transaction below is still committed rather than rolled back.
                Context.ActiveDocument.Delete(viewIds);
            } catch(Exception ex) {
                _logger?.Log(LogLevel.Error, "DeleteVisualLightingAnalysisViews Exception: " + ex.Message);
            }

            deleteTransaction.Commit();
        }

        //not required as we drag settings in 3d view, but maybe useful for cleanup?
        private static void DeleteVisualLuminaires() {

            // A fixture counts as visual only when RetrieveWarpLuminaireSymbol returns data for
            // its symbol; instances without that storage are kept.
            var visualFamilyInstances = VelreBex.Revit
                .Utils.GetLightingFixtureInstances().Where(light =>
                ExtensibleStorage.RetrieveWarpLuminaireSymbol(light.Symbol) != null).ToList();

            List<ElementId> familyInstanceIDs = visualFamilyInstances
                .Select(fi => fi.Id)
                .Where(id => DocumentValidation.CanDeleteElement(Context.ActiveDocument, id))
                .ToList();

            // Many instances can share one family, so ids are made distinct before the
            // deletability check to avoid deleting a family twice.
            List<ElementId> familyIDs = visualFamilyInstances
                .Select(fi => fi.Symbol.Family.Id)
                .Distinct()
                .Where(id => DocumentValidation.CanDeleteElement(Context.ActiveDocument, id))
                .ToList();

            using var deleteTransaction = new Transaction(Context.ActiveDocument, "Deleting Visual Luminaires and Visual Analysis Views");
            deleteTransaction.Start();

            FailureHandlingOptions deleteFailOpt = deleteTransaction.GetFailureHandlingOptions();
            deleteFailOpt.SetClearAfterRollback(true);
            deleteFailOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
            deleteFailOpt.SetForcedModalHandling(false);
            deleteTransaction.SetFailureHandlingOptions(deleteFailOpt);

            try {
                // Instances are deleted before families. Deleting a family first would already
                // remove its instances and leave stale ids for the instance call.
                Context.ActiveDocument.Delete(familyInstanceIDs);
                Context.ActiveDocument.Delete(familyIDs);
                // Regenerate brings the model up to date after the deletions and before the
                // commit; an exception from any of the three calls is logged and the commit still
                // runs.
                Context.ActiveDocument.Regenerate();
            } catch(Exception ex) {
                _logger?.Log(LogLevel.Error, "DeleteVisualLuminaires Exception: " + ex.Message);
            }

            deleteTransaction.Commit();
        }

        /// <summary>
        /// A set() extention for when we aren't sure of the parameter type
        /// </summary>
        /// <param name="element"></param>
        /// <param name="parameterId">Revit BuiltInParameter Id</param>
        /// <param name="value">referenced value is checked and set at runtime</param>
        public static void SetParameter(this Element element, BuiltInParameter parameterId, object value) {
            // get_Parameter gives null when the element lacks this built-in parameter, and then
            // nothing is set or logged.
            Parameter? parameter = element.get_Parameter(parameterId);
            if (parameter is not null) {
                try {
                    // Dispatch is on the runtime type of value, in order. A type not listed, such
                    // as a boxed float or long, falls through every branch and is ignored; 3.0f is
                    // not a double, so nothing is set.
                    if (value is int intValue) {
                        parameter.Set(intValue);
                    } else if (value is double doubleValue) {
                        parameter.Set(doubleValue);
                    } else if (value is string stringValue) {
                        parameter.Set(stringValue);
                    } else if (value is bool boolValue) {
                        parameter.Set(boolValue);
                    } else if(value is Autodesk.Revit.DB.Color rColour) {
                        parameter.Set(rColour);
                    } else if(value is ElementId elementIdValue) {
                        parameter.Set(elementIdValue);
                    }
                } catch(Exception ex) {
                    // Exceptions from Set, such as a read-only parameter, are logged and swallowed
                    // so the caller keeps going.
                    _logger?.Log(LogLevel.Error, "SetParameter (Element) Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// A set() extention for when we aren't sure of the parameter type
        /// </summary>
        /// <param name="familyManager"></param>
        /// <param name="parameterId">Revit BuiltInParameter Id</param>
        /// <param name="value">referenced value is checked and set at runtime</param>
        public static void SetParameter(this FamilyManager familyManager, BuiltInParameter parameterId, object value) {
            // The FamilyManager overload takes only int, double, string and ElementId; a bool or
            // Color value that the Element overload would set is ignored here.
            FamilyParameter? parameter = familyManager.get_Parameter(parameterId);
            if (parameter is not null) {
                try {
                    if (value is int intValue) {
                        // FamilyManager.Set writes the value for the family's current type.
                        familyManager.Set(parameter, intValue);
                    } else if (value is double doubleValue) {
                        familyManager.Set(parameter, doubleValue);
                    } else if (value is string stringValue) {
                        familyManager.Set(parameter, stringValue);
                    } else if(value is ElementId elementIdValue) {
                        familyManager.Set(parameter, elementIdValue);
                    }
                } catch(Exception ex) {
                    // As with the Element overload, a failed set is logged and not rethrown.
                    _logger?.Log(LogLevel.Error, "SetParameter (FamilyManager) Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Copies Warp material data onto Revit materials with the same name through extensible
        /// storage; Warp materials with no name match are skipped.
        /// </summary>
        public static void ImportMaterial(WarpDesignerDocument designerDoc) {
            List<WarpMaterial> wMaterials = designerDoc.Materials;
            // An empty material list returns before any transaction is opened.
            if(wMaterials.Count == 0) {
                return;
            }

            //this should be a separate request in existing materials, but it is harmless here too. Maybe add more logic to the form
            using var materialTransaction = new Transaction(Context.ActiveDocument, "Set Reflectance and Transmittance");
            // Writes through extensible storage modify elements, so every store runs inside this
            // one transaction.
            materialTransaction.Start();

            FailureHandlingOptions materialFailOpt = materialTransaction.GetFailureHandlingOptions();
            materialFailOpt.SetClearAfterRollback(true);
            materialFailOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
            materialFailOpt.SetForcedModalHandling(false);
            materialTransaction.SetFailureHandlingOptions(materialFailOpt);

            foreach(WarpMaterial warpMaterial in wMaterials) {
                string materialName = warpMaterial.Name;

                // A new collector runs for each Warp material. With duplicate Revit material names
                // the first one collected receives the data.
                Material? revitMaterial = new FilteredElementCollector(Context.ActiveDocument)
                      .OfClass(typeof(Material))
                      .Cast<Material>()
                      .FirstOrDefault(m => m.Name == materialName);
                if(revitMaterial is not null) {
                    ExtensibleStorage.StoreWarpMaterial(warpMaterial, revitMaterial);
                }
            }
            // There is no catch around the loop. If a store throws, the commit is skipped and
            // disposing the started transaction rolls back all stores made so far.
            materialTransaction.Commit();
        }
    }
}
