/*
 * Converts a Revit document into a WarpRevitDocument in two stages. The constructor first runs
 * Revit's CustomExporter over the main 3D view and over every grouped 2D view, so the two export
 * contexts gather element ids, symbol geometry, luminaire transforms, categories, materials and
 * view-dependent elements. ConvertDocument then reads those gathered results while it builds
 * luminaires, elements, element definitions, views and metadata. Linked documents go through
 * ConvertLinkDocuments, which calls ConvertDocument again with each link instance's transform, so
 * both the contexts and the view fields are shared across the whole link tree.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit;
using Turbolift.WarpClasses;
using VelreBex.ExtensionMethods;
using VelreBex.Revit;

namespace VelreBex.Export
{
    public class LegacyExporter
    {
        private Autodesk.Revit.DB.Document doc;
        private Autodesk.Revit.DB.Options options;
        private ExportContext3D exportContext3D;
        private ExportContext2D exportContext2D;
        private ILogger logger;

        /// <summary>
        /// Views keyed by group name; the key is copied onto the GroupName of each converted view.
        /// </summary>
        private Dictionary<string, List<Autodesk.Revit.DB.View>> view3DGroups;
        private Dictionary<string, List<Autodesk.Revit.DB.View>> view2DGroups;
        private Autodesk.Revit.DB.View view3D;
        /// <summary>
        /// All 2D views from every group in one list, so the 2D export runs as a single pass over
        /// their ids.
        /// </summary>
        private List<Autodesk.Revit.DB.View> view2Ds;

        #region Constructor

        /// <summary>
        /// The constructor's exportContext3D and exportContext2D arguments are not stored; fresh
        /// contexts are created here. The views are resolved first because both export passes need
        /// them.
        /// </summary>
        public LegacyExporter(Autodesk.Revit.DB.Document doc, ILogger logger, ExportContext3D exportContext3D, ExportContext2D exportContext2D)
        {
            this.doc = doc;
            this.logger = logger;
            view3DGroups = doc.GetView3DGroups();
            view2DGroups = doc.GetView2DGroups();
            view3D = doc.GetView3D();
            view2Ds = view2DGroups.SelectMany(v => v.Value).ToList();

            this.exportContext3D = new ExportContext3D(doc);
            var exporter3D = new CustomExporter(doc, this.exportContext3D);
            exporter3D.IncludeGeometricObjects = true;
            exporter3D.Export(view3D);

            this.exportContext2D = new ExportContext2D(doc, logger);
            var exporter2D = new CustomExporter(doc, this.exportContext2D);
            exporter2D.Export2DIncludingAnnotationObjects = true;
            exporter2D.IncludeGeometricObjects = true;
            // Pattern lines are left out of the 2D geometry, while annotation objects are kept.
            exporter2D.Export2DGeometricObjectsIncludingPatternLines = false;
            exporter2D.Export(view2Ds.Select(v => v.Id).ToList());

            // Built after the exports and tied to the main 3D view, then reused for geometry reads
            // in every converted document, linked ones included.
            options = new Autodesk.Revit.DB.Options
            {
                View = view3D,
                ComputeReferences = true,
                IncludeNonVisibleObjects = false
            };
        }
        #endregion

        internal WarpRevitDocument ConvertDocument(Autodesk.Revit.DB.Document doc, Transform docTransform = null)
        {
            logger?.LogDebug("Exporter.ConvertDocument");
            // Reassigned on each call, including the recursive calls for links, so after a link is
            // converted it holds the linked document.
            exportContext3D.Document = doc;
            var warpDocument = new WarpRevitDocument();

            // Designer data and the luminaires that come from it are added only when the document
            // has a visual designer document.
            var boostDesDoc = Exporter.GetVisualDesignerDocument(doc);
            if (boostDesDoc != null)
            {
                warpDocument.CalcGrids = boostDesDoc.CalcGrids;
                warpDocument.Settings = boostDesDoc.Settings;
                warpDocument.AlternateLuminaireDefinitions = boostDesDoc.AlternateLuminaireDefinitions;
                warpDocument.Arrangements = boostDesDoc.Arrangements;
                warpDocument.Regions = boostDesDoc.Regions;
                warpDocument.ActiveScene = boostDesDoc.ActiveScene;
                warpDocument.SceneDefinitions = boostDesDoc.SceneDefinitions;

                Exporter.GetVisualLuminaires(doc, options, warpDocument, boostDesDoc);
            }

            // Revit luminaires are always added, using the symbol transforms the 3D export
            // recorded.
            Exporter.GetRevitLuminaires(warpDocument, doc, options, exportContext3D.SymbolLuminaireTransformDictionary);

            Exporter.GetLuminairesLabel(warpDocument);

            warpDocument.Metadata = Exporter.ConvertDocumentMetadata(doc, docTransform);
            // Only spatial elements with an area greater than zero are converted.
            warpDocument.SpatialElements = new FilteredElementCollector(doc)
                .OfClass(typeof(SpatialElement))
                .OfType<SpatialElement>()
                .Where(spatialElement => spatialElement.Area > 0)
                .Select(spatialElement => Exporter.ConvertSpatialElement(spatialElement)).ToList();
            warpDocument.Levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .OfType<Level>()
                .Select(level => Exporter.ConvertLevel(level)).ToList();

            
            var elementIds = exportContext3D.ElementIdsByDocument(doc);

            IEnumerable<Element> warpFilteredElementCollector;
            // When the 3D export recorded elements for this document, only those ids are
            // converted. Otherwise every non-type element is converted. The true flag inverts the
            // category filter, so elements in Utils.ExcludedCategories are dropped in both cases.
            if (elementIds.Any())
                warpFilteredElementCollector = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(Revit.Utils.ExcludedCategories, true))
                    .WherePasses(new ElementIdSetFilter(elementIds));
            else
                warpFilteredElementCollector = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(Revit.Utils.ExcludedCategories, true));

            foreach (var element in warpFilteredElementCollector)
            {
                warpDocument.Elements.Add(Exporter.ConvertElement(element, (Options)null));
            }

            List<long> symbolIds;
            // Repeats until no symbol lacks a definition, because adding definitions can bring in
            // symbol ids that are still undefined.
            while ((symbolIds = warpDocument.SymbolIdsWithNoDefinition()).Count > 0)
            {
                foreach (var symbolId in symbolIds)
                {
                    var e = doc.GetElement(Exporter.NewElementId(symbolId));
                    // Geometry captured during the 3D export is used when present; otherwise the
                    // element is converted with null options.
                    var geometryElement = exportContext3D.GeometryElementBySymbolId(symbolId);
                    if (geometryElement != null)
                        warpDocument.ElementDefinitions.Add(Exporter.ConvertElement(e, geometryElement));
                    else
                        warpDocument.ElementDefinitions.Add(Exporter.ConvertElement(e, (Options)null));
                }
            }

            // Categories seen by either context are merged, 3D ones first, and deduplicated by
            // BuiltInCategory.
            warpDocument.Categories = Exporter.DistinctBy(exportContext3D.CategoryListByDocument(doc)
                .Concat(exportContext2D.CategoryListByDocument(doc)),
                    category => category.BuiltInCategory)
                .Select(category => Exporter.ConvertCategory(category)).ToList();
            // Material ids that do not resolve to a Material are dropped by OfType.
            warpDocument.Materials = exportContext3D.MaterialIdsByDocument(doc)
                .Select(id => doc.GetElement(id))
                .OfType<Material>()
                .Select(material => Exporter.ConvertMaterial(material)).ToList();

            // 3D Views
            foreach (var viewGroup in view3DGroups)
            {
                var groupName = viewGroup.Key;
                // 3D views get an empty list of view-dependent elements; only 2D views receive
                // those collected by the 2D context.
                var warpViews = viewGroup.Value.Select(view =>
                    Exporter.ConvertView(doc, view, new List<WarpViewDependentElement>())).ToList();

                foreach (var warpView in warpViews)
                {
                    warpView.GroupName = groupName;
                }

                warpDocument.Views.AddRange(warpViews);
            }

            // 2D Views
            foreach (var viewGroup in view2DGroups)
            {
                var groupName = viewGroup.Key;
                var warpViews = viewGroup.Value.Select(view =>
                    Exporter.ConvertView(doc, view, exportContext2D.ViewDependentElements(view))).ToList();

                foreach (var warpView in warpViews)
                {
                    warpView.GroupName = groupName;
                }

                warpDocument.Views.AddRange(warpViews);
            }

            // The active view becomes current only if it was among the converted views. Otherwise
            // the 3D context's main view is used; for example, if the active view is a schedule
            // that is in no group, the main view id is chosen.
            if (warpDocument.Views.Any(v => v.Id == Exporter.ConvertId(Context.ActiveView.Id)))
            {
                warpDocument.CurrentViewId = Exporter.ConvertId(Context.ActiveView.Id);
            }
            else
            {
                warpDocument.CurrentViewId = Exporter.ConvertId(exportContext3D.MainView.Id);
            }

            // view3D and both view groups come from the constructor's document, so the same views
            // are converted again for every linked document.
            warpDocument.LinkDocuments = ConvertLinkDocuments(doc, view3D);

            return warpDocument;
        }

        /// <summary>
        /// Collects every link type, then converts each instance of a loaded type that is not
        /// hidden in mainView. Nested links are reached through ConvertDocument, which calls back
        /// here.
        /// </summary>
        List<WarpRevitDocument> ConvertLinkDocuments(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View mainView)
        {
            var warpLinkedDocuments = new List<WarpRevitDocument>();
            using (var collector = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_RvtLinks)
                       .OfClass(typeof(RevitLinkType)))
            {
                foreach (var element in collector.ToElements())
                {
                    var rvtLink = element as RevitLinkType;
                    // The query is lazy, so the instances are only enumerated after the two skip
                    // checks below pass.
                    var linkInstances = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_RvtLinks)
                        .OfClass(typeof(RevitLinkInstance))
                        .Where(x => x.GetTypeId() == rvtLink.Id);

                    if (rvtLink.GetLinkedFileStatus() != LinkedFileStatus.Loaded) continue;
                    if (rvtLink.IsHidden(mainView)) continue;

                    var attachmentType = rvtLink.AttachmentType;

                    foreach (var instance in linkInstances)
                    {
                        var linkInstance = instance as RevitLinkInstance;
                        var linkDocument = linkInstance.GetLinkDocument();
                        // Instances whose linked document is unavailable are skipped.
                        if (linkDocument == null) continue;

                        var linkTransform = linkInstance.GetTransform();

                        if (doc.Equals(mainView.Document))
                        {
                            var revitLinkOverride = mainView.GetLinkOverrides(rvtLink.Id).LinkVisibilityType;
                        }

                        // Each instance is converted separately with its own transform, so two
                        // placements of one link yield two documents.
                        var warpRevitDocument = ConvertDocument(linkDocument, linkTransform);
                        warpLinkedDocuments.Add(warpRevitDocument);
                    }
                }
            }

            return warpLinkedDocuments;
        }
        
        
    }
}
