/*
 * Collects data from a Revit 2D export traversal through the IExportContext2D callbacks: element
 * ids per document path and per view, material ids and categories per document path, and
 * WarpViewDependentElement records for annotation-like elements. OnViewBegin sets the current view
 * id, and OnElementBegin2D decides whether an element is captured by creating
 * currentViewDependentElement. The curve, polyline, face, silhouette and text callbacks then
 * append to that record, and OnElementEnd2D assigns legend colours and files the record under the
 * view. Link callbacks push and pop a document stack so ids are keyed by the linked document's
 * PathName. The public query methods read these results afterwards.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit;
using System;
using System.Collections.Generic;
using System.Linq;
using Turbolift.WarpClasses;

namespace VelreBex.Export
{
    public class ExportContext2D : IExportContext2D
    {
        private readonly ILogger logger;
        /// <summary>
        /// The top of the stack is the document whose elements are being traversed. The bottom is
        /// the host document from the constructor, and each link pushes its own document.
        /// </summary>
        private readonly Stack<Document> documentStack;
        /// <summary>
        /// Keyed by Document.PathName; the set keeps one copy of an element id even if the element
        /// is visited in several views.
        /// </summary>
        private readonly Dictionary<string, HashSet<ElementId>> elementDictionary;
        private readonly Dictionary<string, HashSet<ElementId>> materialDictionary;
        /// <summary>
        /// Keyed by the view id as converted by Exporter.ConvertId, so it matches currentViewId.
        /// </summary>
        private readonly Dictionary<long, HashSet<ElementId>> elementViewDictionary;
        /// <summary>
        /// A list rather than a set, so a category is added again for every captured element that
        /// carries it.
        /// </summary>
        private readonly Dictionary<string, List<Category>> categoryDictionary;
        /// <summary>
        /// Set by OnViewBegin and used as the key for everything recorded until the next view
        /// begins.
        /// </summary>
        private long currentViewId;
        private readonly Dictionary<long, List<WarpViewDependentElement>> viewDependentElementsDictionary;
        /// <summary>
        /// The record being filled for the current element. Null means the current element is not
        /// captured, so the geometry and text callbacks ignore its nodes.
        /// </summary>
        private WarpViewDependentElement currentViewDependentElement;

        /// <summary>
        /// Returns the stored set itself, so changes made by the caller change the recorded data.
        /// An unknown view gets a new empty set that is not stored.
        /// </summary>
        public HashSet<ElementId> ElementIdsByView(View view)
        {
            var id = Exporter.ConvertId(view.Id);

            if (!elementViewDictionary.ContainsKey(id))
            {
                return new HashSet<ElementId>();
            }

            return elementViewDictionary[id];
        }

        /// <summary>
        /// Documents are looked up by PathName, the same key used when recording in
        /// OnElementBegin2D.
        /// </summary>
        public HashSet<ElementId> ElementIdsByDocument(Document doc)
        {
            if (!elementDictionary.ContainsKey(doc.PathName))
            {
                return new HashSet<ElementId>();
            }

            return elementDictionary[doc.PathName];
        }

        /// <summary>
        /// Returns only records that kept at least one curve, text or face, since OnElementEnd2D
        /// drops empty ones.
        /// </summary>
        public List<WarpViewDependentElement> ViewDependentElements(View view)
        {
            var id = Exporter.ConvertId(view.Id);

            if (!viewDependentElementsDictionary.ContainsKey(id))
            {
                return new List<WarpViewDependentElement>();
            }

            return viewDependentElementsDictionary[id];
        }

        public List<Category> CategoryListByDocument(Document doc)
        {
            if (!categoryDictionary.ContainsKey(doc.PathName))
            {
                return new List<Category>();
            }

            return categoryDictionary[doc.PathName];
        }

        /// <summary>
        /// The host document is pushed here so documentStack.Peek works before any link is entered.
        /// </summary>
        public ExportContext2D(Document doc, ILogger commandLogger)
        {
            documentStack = new Stack<Document>();
            documentStack.Push(doc);
            elementDictionary = new Dictionary<string, HashSet<ElementId>>();
            materialDictionary = new Dictionary<string, HashSet<ElementId>>();
            elementViewDictionary = new Dictionary<long, HashSet<ElementId>>();
            viewDependentElementsDictionary = new Dictionary<long, List<WarpViewDependentElement>>();
            categoryDictionary = new Dictionary<string, List<Category>>();
            logger = commandLogger;
        }

        public bool Start()
        {
            return true;
        }

        public void Finish()
        {
        }

        public bool IsCanceled()
        {
            return false;
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            return RenderNodeAction.Skip;
        }

        /// <summary>
        /// Every element found in the current document is recorded under its document path and the
        /// current view, whatever its type. Only the listed annotation-like types return Proceed,
        /// which makes Revit deliver their geometry and text. All other elements return Skip.
        /// </summary>
        public RenderNodeAction OnElementBegin2D(ElementNode node)
        {
            var curDoc = documentStack.Peek();
            var docFileId = curDoc.PathName;

            var id = node.ElementId;
            var element = curDoc.GetElement(id);

            if (element == null)
            {
                // The record is cleared so nodes that follow cannot be appended to the previous
                // element's record.
                currentViewDependentElement = null;
                return RenderNodeAction.Skip;
            }

            if (!elementDictionary.ContainsKey(docFileId))
            {
                elementDictionary[docFileId] = new HashSet<ElementId>();
            }

            elementDictionary[docFileId].Add(id);


            if (!elementViewDictionary.ContainsKey(currentViewId))
            {
                elementViewDictionary.Add(currentViewId, new HashSet<ElementId>());
            }

            elementViewDictionary[currentViewId].Add(id);


            // Besides the listed classes, elements in the invisible-lines category are also
            // captured.
            if (element is Grid ||
                element is Dimension ||
                element is IndependentTag ||
                element is SpatialElementTag ||
                element is SpatialElement ||
                element is TextNote ||
                element is ElevationMarker ||
                element is PropertyLine ||
                element is DetailCurve ||
                element is ModelCurve ||
                element is ColorFillLegend ||
                element.Category?.BuiltInCategory == BuiltInCategory.OST_InvisibleLines)
            {
                currentViewDependentElement = new WarpViewDependentElement();
                currentViewDependentElement.Id = Exporter.ConvertId(id);
                currentViewDependentElement.Name = element.Name;
                // With no category, CategoryId keeps its default value and no category is
                // recorded.
                if (element.Category != null)
                {
                    currentViewDependentElement.CategoryId = Exporter.ConvertId(element.Category.Id);
                    // Called once per captured element, so categoryDictionary collects repeated
                    // entries for the same category.
                    AddCategory(documentStack.Peek(), element.Category);
                }
                return RenderNodeAction.Proceed;
            }
            currentViewDependentElement = null;
            return RenderNodeAction.Skip;
        }

        public void OnElementEnd(ElementId elementId)
        {
        }

        /// <summary>
        /// Finishes the current record. Legend faces are coloured by the nearest legend text, and a
        /// spatial element's single face is coloured by its name via the view's legend. The record
        /// is then stored under the current view only if it holds any geometry or text.
        /// </summary>
        public void OnElementEnd2D(ElementNode node)
        {
            if (currentViewDependentElement == null)
            {
                return;
            }

            Element element = Context.ActiveDocument.GetElement(node.ElementId);

            // Each face is matched to a text label by distance. The face centre is the mean of the
            // start points of its straight-line curves.
            if (element is ColorFillLegend colorFillLegend) //add colors for legend
            {
                foreach (var face in currentViewDependentElement.Faces)
                {
                    // Only WarpLine curves contribute points. A face whose loops contain no
                    // WarpLine gives an empty list, and GetCenterFromPoints then throws
                    // ArgumentException.
                    var center = GetCenterFromPoints(face.Loops.SelectMany(loop => loop.Curves).
                        Where(curve => curve is WarpLine).
                        Cast<WarpLine>().
                        Select(line => line.StartPoint).
                        ToList());
                    // One more text than faces means the first text is a title. For example, 4
                    // texts and 3 faces gives the 3 faces the nearest of the last 3 texts. For any
                    // other mismatch in counts the faces are left uncoloured.
                    if (currentViewDependentElement.Texts.Count - 1 == currentViewDependentElement.Faces.Count) //Some legends have title
                    {
                        var nearestText = currentViewDependentElement.Texts.Skip(1).                                //Skip title
                            OrderBy(text => Exporter.DistanceTo(center, text.Position)).First();                    //Order by distance
                        face.Color = GetLegendColorByText(colorFillLegend, nearestText.Text);                       //Get Color
                    }
                    else if (currentViewDependentElement.Texts.Count == currentViewDependentElement.Faces.Count)
                    {
                        var nearestText = currentViewDependentElement.Texts.OrderBy(text => Exporter.DistanceTo(center, text.Position)).First();   //Order by distance
                        face.Color = GetLegendColorByText(colorFillLegend, nearestText.Text);            //Get Color
                    }
                }
            }
            else if (element is SpatialElement spatialElement) //assign colors for SpatialElement and their legend
            {
                // Takes the first colour fill legend in the document whose owner view is the view
                // currently being exported.
                var legend = new FilteredElementCollector(Context.ActiveDocument)
     .OfClass(typeof(ColorFillLegend))
     .Cast<ColorFillLegend>()
     .FirstOrDefault(cl => Exporter.ConvertId(cl.OwnerViewId) == currentViewId);
                // A colour is set only when the element produced exactly one face and a legend
                // exists in that view.
                if (legend != null && currentViewDependentElement.Faces.Count == 1)
                {
                    currentViewDependentElement.Faces[0].Color = GetLegendColorByText(legend, spatialElement.Name);
                }
            }

            // Elements that produced no curves, texts or faces are not stored.
            if (currentViewDependentElement.Curves.Count > 0 ||
                currentViewDependentElement.Texts.Count > 0 ||
                currentViewDependentElement.Faces.Count > 0)
            {
                if (!viewDependentElementsDictionary.ContainsKey(currentViewId))
                {
                    viewDependentElementsDictionary[currentViewId] = new List<WarpViewDependentElement>();
                }
                viewDependentElementsDictionary[currentViewId].Add(currentViewDependentElement);
            }
            currentViewDependentElement = null;
        }

        /// <summary>
        /// The face's material is recorded for every face reached, captured element or not. A
        /// converted id of -1 is treated as no material and is not added.
        /// </summary>
        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            var face = node.GetFace();

            var docFileId = documentStack.Peek().PathName;

            if (!materialDictionary.ContainsKey(docFileId))
            {
                materialDictionary[docFileId] = new HashSet<ElementId>();
            }

            if (Exporter.ConvertId(face.MaterialElementId) != -1)
            {
                materialDictionary[docFileId].Add(face.MaterialElementId);
            }

            if (currentViewDependentElement != null)
            {
                // The face is resolved with the second argument true, and a null result is
                // discarded.
                var f = Exporter.ResolveFace(face, true);
                if (f != null)
                {
                    currentViewDependentElement.Faces.Add(f);
                }
            }

            return RenderNodeAction.Proceed;
        }

        public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node)
        {
            return RenderNodeAction.Skip;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        /// <summary>
        /// Silhouette faces are resolved and appended the same way as in OnFaceBegin, so one
        /// element can collect faces from both callbacks.
        /// </summary>
        public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node)
        {
            var action = node.NodeName;
            var face = node.GetFace();

            if (currentViewDependentElement != null)
            {
                var f = Exporter.ResolveFace(face, true);
                if (f != null)
                {
                    currentViewDependentElement.Faces.Add(f);
                }
            }

            return RenderNodeAction.Proceed;
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
        }

        public void OnLight(LightNode node)
        {
        }

        public void OnLineSegment(LineSegment segment)
        {
        }

        /// <summary>
        /// The linked document becomes the top of the stack, so elements and materials inside the
        /// link are keyed by its PathName.
        /// </summary>
        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            var linkDoc = node.GetDocument();
            documentStack.Push(linkDoc);

            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
            // Must pair with OnLinkBegin; otherwise Peek would return the wrong document for later
            // elements.
            documentStack.Pop();
        }

        /// <summary>
        /// Unlike OnFaceBegin, this adds the material id without checking for -1.
        /// </summary>
        public void OnMaterial(MaterialNode node)
        {
            var docFileId = documentStack.Peek().PathName;

            if (!materialDictionary.ContainsKey(docFileId))
            {
                materialDictionary[docFileId] = new HashSet<ElementId>();
            }

            materialDictionary[docFileId].Add(node.MaterialId);
        }

        public RenderNodeAction OnCurve(CurveNode node)
        {
            var curve = node.GetCurve();

            var props = node.LineProperties;
            var color = props.Color;
            var lineWidth = props.LineWidth;
            var patternId = props.PatternId;
            var transparency = props.Transparency;

            if (currentViewDependentElement != null)
            {
                // The curve is resolved and appended only while an element is being captured; a
                // null result is discarded.
                var c = Exporter.ResolveCurve(curve);
                if (c != null)
                {
                    currentViewDependentElement.Curves.Add(c);
                }
            }

            return RenderNodeAction.Proceed;
        }

        public RenderNodeAction OnPolyline(PolylineNode node)
        {
            var action = node.NodeName;

            var props = node.LineProperties;

            var polyline = node.GetPolyline();

            // A null polyline is skipped. The line properties are passed on to the resolver
            // together with the polyline.
            if (currentViewDependentElement != null && polyline != null)
            {
                var c = Exporter.ResolvePolyline(polyline, props);
                if (c != null)
                {
                    currentViewDependentElement.Curves.Add(c);
                }
            }


            return RenderNodeAction.Proceed;
        }

        public void OnPolylineSegments(PolylineSegments segments)
        {
        }

        public void OnPolymesh(PolymeshTopology node)
        {
        }

        public void OnRPC(RPCNode node)
        {
        }

        /// <summary>
        /// Texts are appended in delivery order. For legends, OnElementEnd2D relies on this order
        /// to treat the first text as a title. The position is copied coordinate by coordinate into
        /// WarpXYZ.
        /// </summary>
        public void OnText(TextNode node)
        {
            if (currentViewDependentElement != null)
            {
                currentViewDependentElement.Texts.Add(new WarpText
                {
                    Text = node.Text,
                    Position = new WarpXYZ
                    {
                        X = node.Position.X,
                        Y = node.Position.Y,
                        Z = node.Position.Z
                    },
                    Property = new WarpTextProperty
                    {
                        Color = Exporter.ConvertColor(node.Color),
                        FontHeight = node.FontHeight,
                        FontName = node.FontName,
                        IsBold = node.IsBold,
                        IsItalic = node.IsItalic,
                        IsUnderlined = node.IsUnderlined,
                        IsTransparent = node.IsTransparent,
                        UpDirection = Exporter.ConvertXYZ(node.UpDirection),
                        BaseDirection = Exporter.ConvertXYZ(node.BaseDirection),
                        TabSize = node.TabSize,
                        Height = node.Height,
                        Width = node.Width,
                        WidthScale = node.WidthScale,
                        HorizontalAlignment = Exporter.ConvertHorizontalAlignment(node.HorizontalAlignment),
                        VerticalAlignment = Exporter.ConvertVerticalAlignment(node.VerticalAlignment)
                    }
                });
            }
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            // Every per-view key recorded after this uses this id.
            currentViewId = Exporter.ConvertId(node.ViewId);
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
        }

        /// <summary>
        /// A null category is ignored. A category's own material is also recorded under the same
        /// document path.
        /// </summary>
        public void AddCategory(Document doc, Category category)
        {
            var docFileId = doc.PathName;
            if (category != null)
            {
                if (!categoryDictionary.ContainsKey(docFileId))
                {
                    categoryDictionary[docFileId] = new List<Category>();
                }

                categoryDictionary[docFileId].Add(category);

                if (category.Material != null)
                {
                    if (!materialDictionary.ContainsKey(docFileId))
                    {
                        materialDictionary[docFileId] = new HashSet<ElementId>();
                    }

                    materialDictionary[docFileId].Add(category.Material.Id);
                }
            }
        }
        /// <summary>
        /// Reads the colour fill scheme for the legend's category in its owner view and returns the colour of
        /// the first entry whose value is contained in the text. With no scheme or no match it
        /// returns a default WarpColor.
        /// </summary>
        private WarpColor GetLegendColorByText(ColorFillLegend colorFillLegend, string text)
        {
            var category = colorFillLegend.ColorFillCategoryId;
            var viewId = colorFillLegend.OwnerViewId;
            var view = Context.ActiveDocument.GetElement(viewId) as View;
            var colorFillId = view.GetColorFillSchemeId(category);
            var colorFillScheme = Context.ActiveDocument.GetElement(colorFillId) as ColorFillScheme;
            if ((colorFillScheme != null))
            {
                foreach (var entry in colorFillScheme.GetEntries())
                {
                    var legendText = entry.GetStringValue();
                    // Substring match, so the first entry whose value occurs in the text wins. For
                    // example, the text "Office 101" matches an entry "Office".
                    if (text.Contains(legendText))
                    {
                        return Exporter.ConvertColor(entry.Color);
                    }
                }
            }
            return new WarpColor();
        }

        /// <summary>
        /// Arithmetic mean of the points. For example, (0,0,0), (2,0,0), (2,2,0) and (0,2,0) give
        /// (1,1,0). A null or empty list throws rather than dividing by zero.
        /// </summary>
        private WarpXYZ GetCenterFromPoints(List<WarpXYZ> points)
        {
            if (points == null || points.Count == 0)
            {
                throw new ArgumentException("Points list cannot be null or empty");
            }

            double sumX = 0, sumY = 0, sumZ = 0;
            foreach (var p in points)
            {
                sumX += p.X;
                sumY += p.Y;
                sumZ += p.Z;
            }
            var count = points.Count;
            return new WarpXYZ(sumX / count, sumY / count, sumZ / count);

        }
        private XYZ GetCenterOfFace(Face myFace)
        {
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;

            foreach (EdgeArray edgeLoop in myFace.EdgeLoops)
            {
                foreach (Edge edge in edgeLoop)
                {
                    IList<UV> uvPoints = edge.TessellateOnFace(myFace);
                    foreach (UV uv in uvPoints)
                    {
                        minX = Math.Min(minX, uv.U);
                        maxX = Math.Max(maxX, uv.U);
                        minY = Math.Min(minY, uv.V);
                        maxY = Math.Max(maxY, uv.V);
                    }
                }
            }
            UV centerUV = new UV((maxX + minX) / 2, (maxY + minY) / 2);

            // Evaluate the 3D point at this UV coordinate
            return myFace.Evaluate(centerUV);
        }

    }
}
