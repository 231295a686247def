using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using System.Linq;

namespace VelreBex.Export
{
    /// <summary>
    /// Collects, while Revit walks the model for a 3D export, which elements, materials and
    /// categories each document holds and which elements each 3D view shows, plus the placements of
    /// light fixtures per symbol.
    /// </summary>
    public class ExportContext3D : IPhotoRenderContext, IExportContext
    {
        /// <summary>
        /// The top of the stack is the document currently being walked; OnLinkBegin pushes a linked
        /// document and OnLinkEnd pops it, so the bottom entry is the host document.
        /// </summary>
        private readonly Stack<Document> documentStack;
        /// <summary>
        /// Keyed by Document.PathName, so two documents with the same path share one entry.
        /// </summary>
        private readonly Dictionary<string, HashSet<ElementId>> elementDictionary;
        private readonly Dictionary<string, HashSet<ElementId>> materialDictionary;
        private readonly Dictionary<string, List<Category>> categoryDictionary;
        private readonly Dictionary<long, GeometryElement> symbolGeometryDictionary;
        private readonly Dictionary<long, GeometryElement> symbolLuminaireDictionary; 
        // Dictionary to hold the transforms for each luminaire symbol
        private readonly Dictionary<long, HashSet<Transform>> symbolLuminaireTransformDictionary;
        public Dictionary<long, GeometryElement> SymbolLuminaireDictionary => symbolLuminaireDictionary;
        public Dictionary<long, HashSet<Transform>> SymbolLuminaireTransformDictionary => symbolLuminaireTransformDictionary;
        /// <summary>
        /// Keyed by the converted view id set in OnViewBegin.
        /// </summary>
        private readonly Dictionary<long, HashSet<ElementId>> elementViewDictionary;
        private Document document;
        private Element element;
        private Options options;

        private View mainView;
        private Dictionary<string, List<View>> viewGroups;
        private long currentViewId;
        public View MainView => mainView;
        /// <summary>
        /// ToList on a Stack yields items from the top down, so this returns the host document only
        /// while no link is being walked.
        /// </summary>
        public Document MainDocument => documentStack.ToList().FirstOrDefault();
        public Document Document
        {
            get => document;
            set => document = value;
        }
        public Element Element
        {
            get => element;
            set => element = value;
        }
        public Options Options => options;

        public List<View> Views => viewGroups.Values.SelectMany(v => v).ToList();
        public List<ElementId> ViewIDs => Views.Select(v => v.Id).ToList();
        public Dictionary<string, List<View>> ViewGroups => viewGroups;
        // Constructor initializes the stack and dictionaries
        public ExportContext3D(Document doc)
        {
            documentStack = new Stack<Document>();
            documentStack.Push(doc);

            elementDictionary = new Dictionary<string, HashSet<ElementId>>();
            materialDictionary = new Dictionary<string, HashSet<ElementId>>();
            categoryDictionary = new Dictionary<string, List<Category>>();
            symbolGeometryDictionary = new Dictionary<long, GeometryElement>();
            symbolLuminaireDictionary = new Dictionary<long, GeometryElement>();
            symbolLuminaireTransformDictionary = new Dictionary<long, HashSet<Transform>>();
            elementViewDictionary = new Dictionary<long, HashSet<ElementId>>();
            viewGroups = Revit.Utils.GetView3DGroups(doc);
            // Falls back to Revit.Utils.GetView3D when the active view is not one of the grouped
            // 3D views.
            if (!ViewIDs.Any(v => v.Equals(doc.ActiveView.Id)))
            {
                mainView = Revit.Utils.GetView3D(doc);
            }
            else
            {
                mainView = doc.ActiveView;
            }

            // Must run after mainView is set, because the options take their detail level from
            // MainView.
            InitializeOptions();
        }


        // Returns a set of element ids associated with a given view
        public HashSet<ElementId> ElementIdsByView(View view)
        {
            // An unknown view yields a new empty set; adding to it does not register the view.
            if (!elementViewDictionary.ContainsKey(Exporter.ConvertId(view.Id)))
            {
                return new HashSet<ElementId>();
            }
            return elementViewDictionary[Exporter.ConvertId(view.Id)];
        }
        // Returns a set of element ids associated with a given document
        public HashSet<ElementId> ElementIdsByDocument(Document doc)
        {
            // An unknown document yields a new empty set; adding to it does not register the
            // document.
            if (!elementDictionary.ContainsKey(doc.PathName))
            {
                return new HashSet<ElementId>();
            }
            return elementDictionary[doc.PathName];
        }

        // Returns a set of material ids associated with a given document
        public HashSet<ElementId> MaterialIdsByDocument(Document doc)
        {
            if (!materialDictionary.ContainsKey(doc.PathName))
            {
                return new HashSet<ElementId>();
            }
            return materialDictionary[doc.PathName];
        }

        // Returns the list of categories associated with a given document
        public List<Category> CategoryListByDocument(Document doc)
        {
            if (!categoryDictionary.ContainsKey(doc.PathName))
            {
                return new List<Category>();
            }
            return categoryDictionary[doc.PathName];
        }

        // Returns the geometry stored for a given symbol id
        public GeometryElement GeometryElementBySymbolId(long symbolId)
        {
            if (symbolGeometryDictionary.ContainsKey(symbolId))
            {
                return symbolGeometryDictionary[symbolId];
            }
            return null;
        }

        public void AddCategory(Document doc, Category category)
        {
            string docName = doc.PathName;

            // A null category is ignored, and its material is never recorded.
            if (category != null)
            {
                if (!categoryDictionary.ContainsKey(docName))
                {
                    categoryDictionary[docName] = new List<Category>();
                }
                // A List, so adding the same category twice stores it twice.
                categoryDictionary[docName].Add(category);

                if (category.Material != null)
                {
                    if (!materialDictionary.ContainsKey(docName))
                    {
                        materialDictionary[docName] = new HashSet<ElementId>();
                    }
                    materialDictionary[docName].Add(category.Material.Id);
                }
            }
        }
        public void AddMaterials(Document doc, ICollection<ElementId> materialIds)
        {
            // Retrieve the key from the Document
            string docName = doc.PathName;

            // Add the material id to the set associated with the Document
            if (!materialDictionary.ContainsKey(docName))
            {
                materialDictionary[docName] = new HashSet<ElementId>();
            }
            // Duplicate ids collapse in the set; an empty collection still creates the document
            // entry.
            foreach (var id in materialIds)
            {
                materialDictionary[docName].Add(id);
            }
        }
        public void AddSymbol(long symbolId, GeometryElement geometryElement)
        {
            symbolGeometryDictionary[symbolId] = geometryElement;
        }
        public void AddLuminaireSymbol(long symbolId, GeometryElement geometryElement)
        {
            symbolLuminaireDictionary[symbolId] = geometryElement;
        }

        // Called at the start of the export process
        public bool Start()
        {
            return true;
        }

        // Called at the end of the export process
        public void Finish()
        {
        }

        /// <summary>
        /// Last ids seen by OnElementBegin and OnInstanceBegin; OnLight relies on SymbolId still
        /// holding the symbol of the instance being walked.
        /// </summary>
        ElementId ElementId = null;
        ElementId SymbolId = null;
        // Called at the start of element export
        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // Each element id is recorded both under the current document and under the current
            // view.
            ElementId = elementId;

            // Retrieve the key from the Document on the top of the stack
            string docName = documentStack.Peek().PathName;

            // Add the element id to the set associated with the Document
            if (!elementDictionary.ContainsKey(docName))
            {
                elementDictionary[docName] = new HashSet<ElementId>();
            }
            elementDictionary[docName].Add(elementId);


            // currentViewId is 0 until OnViewBegin runs, so elements reported earlier are grouped
            // under key 0.
            if (!elementViewDictionary.ContainsKey(currentViewId))
            {
                elementViewDictionary.Add(currentViewId, new());
            }
            elementViewDictionary[currentViewId].Add(elementId);
            return RenderNodeAction.Proceed;
        }

        // Called at the start of face export
        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            Face face = node.GetFace();

            // Retrieve the key from the Document on the top of the stack
            string docName = documentStack.Peek().PathName;

            // Add the material id to the set associated with the Document
            if (!materialDictionary.ContainsKey(docName))
            {
                materialDictionary[docName] = new HashSet<ElementId>();
            }
            materialDictionary[docName].Add(face.MaterialElementId);
            // Skip avoids walking the face's mesh; only its material id is needed here.
            return RenderNodeAction.Skip;
        }

        // Called at the start of instance export
        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // Overwritten for each instance and never cleared, so a light reached after the
            // instance ends is filed under the last symbol seen.
            SymbolId = node.GetSymbolGeometryId().SymbolId;
            return RenderNodeAction.Proceed;
        }

        // Called during light export
        public void OnLight(LightNode node)
        {
            // Extract the transformation from the LightNode
            Transform transform = node.GetTransform();

            // Ensure SymbolId is set before calling OnLight
            if (SymbolId != null)
            {
                if (transform != null)
                {
                    // storing all transform with a comparer that compears the origins
                    // Convert SymbolId to long and check if it's in the dictionary
                    long symbolId = Exporter.ConvertId(SymbolId);
                    if (!symbolLuminaireTransformDictionary.ContainsKey(symbolId))
                    {
                        // The comparer treats transforms whose origins lie within 0.001 of each
                        // other as the same, so repeated reports of one fixture placement are
                        // stored once.
                        symbolLuminaireTransformDictionary[symbolId] = new(new TransformOriginComparer());
                    }
                    // Add the transform to the set associated with the SymbolId
                    symbolLuminaireTransformDictionary[symbolId].Add(transform);
                }
            }
        }

        // Called at the start of link export
        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // Retrieve the linked Document
            Document linkedDoc = node.GetDocument();

            // Push the linked Document onto the stack
            documentStack.Push(linkedDoc);

            // Proceed walks the linked model's contents, so they are filed under the linked
            // document until OnLinkEnd.
            return RenderNodeAction.Proceed;
        }

        // Called during material export
        public void OnMaterial(MaterialNode node)
        {
            // Retrieve the key from the Document on the top of the stack
            string docName = documentStack.Peek().PathName;

            // Add the material id to the set associated with the Document
            if (!materialDictionary.ContainsKey(docName))
            {
                materialDictionary[docName] = new HashSet<ElementId>();
            }
            materialDictionary[docName].Add(node.MaterialId);
        }

        // Called at the end of link export
        public void OnLinkEnd(LinkNode node)
        {
            // Pop the linked Document off the stack
            documentStack.Pop();
        }

        public void OnElementEnd(ElementId elementId)
        {
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        public void OnInstanceEnd(InstanceNode node)
        {
        }

        public void OnPolymesh(PolymeshTopology node)
        {
        }

        public void OnRPC(RPCNode node)
        {
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            // Every element reported until the next OnViewBegin is attributed to this view.
            currentViewId = Exporter.ConvertId(node.ViewId);
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
        }

        public bool IsCanceled()
        {
            // Returning false means the export is never cancelled from this context.
            return false;
        }

        public RenderNodeAction OnPoint(PointNode node)
        {
            return RenderNodeAction.Skip;
        }

        public RenderNodeAction OnCurve(CurveNode node)
        {
            return RenderNodeAction.Skip;
        }

        public void OnPolylineSegments(PolylineSegments node)
        {
        }

        public RenderNodeAction OnPolyline(PolylineNode node)
        {
            return RenderNodeAction.Skip;
        }

        public void OnText(TextNode node)
        {
        }

        public void OnLineSegment(LineSegment node)
        {
        }
        private void InitializeOptions()
        {
            options = new Options
            {
                DetailLevel = MainView.DetailLevel,
                IncludeNonVisibleObjects = false,
                ComputeReferences = true,
            };
        }
    }

}
